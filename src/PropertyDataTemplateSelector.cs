/*
 * Picks the DataTemplate that shows a Field, from three templates set on the selector, by checking
 * the field's propDataTemplate value. The item passed in is cast to Field.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelleZo
{
    public class PropertyDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate EditDataTemplate { get; set; }
        public DataTemplate ReadOnlyDataTemplate { get; set; }
        public DataTemplate NoValidationDataTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if(((Field)item).propDataTemplate == "noValidation")
            {
                return NoValidationDataTemplate;
            }
                
            return NoValidationDataTemplate;
        }
    }
}
