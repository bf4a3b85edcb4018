using System;
using System.ComponentModel;
using System.Windows;

namespace Galbemex.UI.WPF.Localization
{
    /// <summary>
    /// The binding source behind a TextBinding: gives the localized text of its id and tells the
    /// binding when the texts are refreshed or the element's dynamic text id changes.
    /// </summary>
    public class TextWrapper : INotifyPropertyChanged
    {
        private readonly TextBinding _textBinding;
        private readonly WeakReference _target;
        private readonly string _textId;
        private readonly string _domainName;

        public event PropertyChangedEventHandler PropertyChanged;

        public TextWrapper(TextBinding textBinding, DependencyObject target)
        {
            _textBinding = textBinding;
            _target = new WeakReference(target);
        }

        public TextWrapper(string textId, string domainName)
        {
            _textId = textId;
            _domainName = domainName;
            AssignRefreshEventHandler();
        }

        public string TextValue
        {
            get
            {
                if (_textBinding == null)
                    return LocalizedText.Get(_textId, _domainName);

                var target = _target.Target as DependencyObject;
                var textId = (target != null ? TextBinding.GetDynamicTextId(target) : null) ?? _textBinding.TextId;
                var text = LocalizedText.Get(textId, _textBinding.DomainName);
                return string.IsNullOrEmpty(_textBinding.Format) ? text : string.Format(_textBinding.Format, text);
            }
        }

        public void RaisePropertyChanged()
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs("TextValue"));
        }

        public void AssignRefreshEventHandler()
        {
            TextService.Instance.OnRefreshTextsWeak -= HandleRefreshTexts;
            TextService.Instance.OnRefreshTextsWeak += HandleRefreshTexts;
        }

        public void HandleElementLoaded(object sender, RoutedEventArgs e)
        {
            AssignRefreshEventHandler();
            RaisePropertyChanged();
        }

        public void HandleElementUnloaded(object sender, RoutedEventArgs e)
        {
            TextService.Instance.OnRefreshTextsWeak -= HandleRefreshTexts;
        }

        private void HandleRefreshTexts(object sender, EventArgs e)
        {
            RaisePropertyChanged();
        }
    }
}
