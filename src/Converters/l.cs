/*
 * XAML markup extension that turns a text key into a one-way binding on Translator.Instance.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using wellevia.Services;

namespace wellevia.Converters
{
    class l : MarkupExtension
    {
        /// <summary>
        /// Ties the property to the constructor parameter so XAML writers can recreate the
        /// extension.
        /// </summary>
        [ConstructorArgument("Text")]
        public string Text { get; }
        public l(string text)
        {
            Text = text;
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // For Text "Save" the path is "[Save]", so the binding reads
            // Translator.Instance["Save"] and refreshes after Invalidate.
            return new Binding()
            {
                Mode = BindingMode.OneWay,
                Path = new PropertyPath(String.Format("[{0}]", Text)),
                Source = Translator.Instance,
            }
            .ProvideValue(serviceProvider);
        }
    }
}
