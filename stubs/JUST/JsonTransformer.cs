// Stand-in for the JUST.net package's JsonTransformer, which no registry here serves. It does only
// what the project's callers use: a "#valueof(<JSONPath>)" string becomes the token that path
// selects in the input, and a "#" array of "#copy(<JSONPath>)" entries copies the selected
// object's properties into the object that holds the array. Everything else is copied unchanged.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JUST
{
    public static class JsonTransformer
    {
        public static string Transform(string transformerJson, string inputJson)
        {
            JToken input = JToken.Parse(inputJson);
            return Apply(JToken.Parse(transformerJson), input).ToString(Formatting.None);
        }

        private static JToken Apply(JToken template, JToken input)
        {
            if (template is JObject obj)
            {
                JObject output = new JObject();
                foreach (JProperty property in obj.Properties())
                {
                    if (property.Name == "#" && property.Value is JArray functions)
                    {
                        foreach (JToken function in functions)
                        {
                            string path = Argument(function, "#copy(");
                            if (path != null && input.SelectToken(path) is JObject copied)
                            {
                                output.Merge(copied);
                            }
                        }
                    }
                    else
                    {
                        output[property.Name] = Apply(property.Value, input);
                    }
                }
                return output;
            }
            if (template is JArray array)
            {
                JArray output = new JArray();
                foreach (JToken item in array)
                {
                    output.Add(Apply(item, input));
                }
                return output;
            }
            string valuePath = Argument(template, "#valueof(");
            if (valuePath != null)
            {
                JToken selected = input.SelectToken(valuePath);
                return selected == null ? JValue.CreateNull() : selected.DeepClone();
            }
            return template.DeepClone();
        }

        private static string Argument(JToken token, string function)
        {
            string text = token.Type == JTokenType.String ? (string)token : null;
            if (text == null || !text.StartsWith(function) || !text.EndsWith(")"))
            {
                return null;
            }
            return text.Substring(function.Length, text.Length - function.Length - 1);
        }
    }
}
