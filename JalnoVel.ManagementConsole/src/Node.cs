using System.Collections.Generic;

namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Tree item with display text and children.
    /// </summary>
    public class Node
    {
        List<Node> childNodes = null;
        string text = null;

        public Node()
        {

        }

        public Node(string text)
        {
            this.text = text;
        }

        /// <summary>
        /// The child list is created on first access, so it is never null to callers.
        /// </summary>
        public List<Node> ChildNodes
        {
            get
            {
                if (this.childNodes == null)
                {
                    this.childNodes = new List<Node>();
                }
                return this.childNodes;
            }
        }

        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;
            }
        }
    }
}
