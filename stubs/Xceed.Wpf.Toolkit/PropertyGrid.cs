// Stand-in for the Xceed WPF toolkit's PropertyGrid (the Extended.Wpf.Toolkit package is not
// served here). A plain control that lists the selected object's properties for editing, leaving
// out Browsable(false) ones and showing ReadOnly(true) ones without letting them be edited.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid")]

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    public class PropertyGrid : ContentControl
    {
        private object selectedObject;

        /// <summary>
        /// Here this is a plain property, unlike Xceed, where SelectedObject is a dependency
        /// property. So XAML cannot bind to it here.
        /// </summary>
        public object SelectedObject
        {
            get { return selectedObject; }
            set
            {
                selectedObject = value;
                Grid rows = new Grid();
                rows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rows.ColumnDefinitions.Add(new ColumnDefinition());
                if (value != null)
                {
                    foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(value, new Attribute[] { BrowsableAttribute.Yes }))
                    {
                        rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        TextBlock name = new TextBlock { Text = property.DisplayName, Margin = new Thickness(2) };
                        TextBox editor = new TextBox { IsReadOnly = property.IsReadOnly, Margin = new Thickness(2) };
                        editor.SetBinding(TextBox.TextProperty, new Binding(property.Name) { Source = value, Mode = property.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay });
                        Grid.SetRow(name, rows.RowDefinitions.Count - 1);
                        Grid.SetRow(editor, rows.RowDefinitions.Count - 1);
                        Grid.SetColumn(editor, 1);
                        rows.Children.Add(name);
                        rows.Children.Add(editor);
                    }
                }
                Content = new ScrollViewer { Content = rows };
            }
        }
    }
}
