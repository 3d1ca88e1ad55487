using System.Windows;
using System.Windows.Controls;

namespace NationalInstruments.ImportHardwareConfiguration.ViewModel
{
    /// <summary>
    /// This class will choose a template based on the object passed into the TemplateItemSelector
    /// property. This class/property should be used instead of ContentTemplateSelector on a
    /// ContentPresenter NOT on a ContentControl.
    /// </summary>
    internal class PageContentPresenter : ContentPresenter
    {
        /// <summary>
        /// Content TemplateSelector item.
        /// </summary>
        public object TemplateSelectorItem
        {
            get => GetValue(TemplateSelectorItemProperty);
            set => SetValue(TemplateSelectorItemProperty, value);
        }

        /// <summary>
        /// Private delegate to handle content template selector invalidation.
        /// </summary>
        private static void OnTemplateSelectorItemPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            PageContentPresenter presenter = (PageContentPresenter)sender;
            // ReadLocalValue sees only a selector set locally on this presenter, not one that
            // comes from a style or a default.
            object val = presenter.ReadLocalValue(ContentPresenter.ContentTemplateSelectorProperty);

            if (val != DependencyProperty.UnsetValue)
            {
                // Clearing and setting the same selector again makes WPF see a change, so the
                // presenter chooses its template again for the new TemplateSelectorItem. Setting
                // the same value alone would raise no change.
                presenter.ClearValue(ContentPresenter.ContentTemplateSelectorProperty);
                presenter.SetValue(ContentPresenter.ContentTemplateSelectorProperty, val);
            }
        }

        /// <summary>
        /// Overridable method from framework selects the template to use.
        /// </summary>
        protected override DataTemplate ChooseTemplate()
        {
            // The selector is used only when no explicit ContentTemplate is set. It is given
            // TemplateSelectorItem, not Content, as the item to choose for.
            if (ContentTemplateSelector is not null && ContentTemplate is null)
            {
                DataTemplate template = ContentTemplateSelector.SelectTemplate(TemplateSelectorItem, this);

                // A selector that returns null falls back to the framework's usual choice.
                if (template is not null)
                {
                    return template;
                }
            }

            return base.ChooseTemplate();
        }

        /// <summary>
        /// Identifies the TemplateSelectorItem dependency property.
        /// </summary>
        public static readonly DependencyProperty TemplateSelectorItemProperty = DependencyProperty.Register(
            nameof(TemplateSelectorItem),
            typeof(object),
            typeof(PageContentPresenter),
            new PropertyMetadata(OnTemplateSelectorItemPropertyChanged));
    }
}
