/*
 * Holds a fixed set of WPF pages and exposes the chosen one as CurrencePage, raising
 * PropertyChanged so that a bound view shows it. Pages are registered through write-only setters
 * that store them in a PageSwitchModel. SetPageIndex records the requested index there and
 * switches the current page only if a page is registered for that type. The pages must therefore
 * be assigned before they are selected.
 */
using LogReader.Models;
using System.ComponentModel;
using System.Windows.Controls;

namespace LogReader.ViewModels
{
    internal class PageSelectViewModel :INotifyPropertyChanged
    {
        public delegate void switchPageHandler(PageSwitchModel.PageType _index);
        public event switchPageHandler SwitchPageEvent;

        private PageSwitchModel PageSwitch;
        /// <summary>
        /// Write-only; a page left unset makes SetPageIndex return false for its type.
        /// </summary>
        public Page MainPage { set { PageSwitch.MainPage = value; } }
        public Page RecordTimeSettingPage { set { PageSwitch.RecordTimeSettingPage = value; } }
        public Page RecordDeletePage { set {PageSwitch.RecordDeletePage = value; } }
        public Page ResettingPage { set { PageSwitch.ResettingPage = value; } }
        public Page PasswordResettingPage { set { PageSwitch.PasswordResettingPage = value; } }
        public Page ConnectModePage { set { PageSwitch.ConnectModePage = value; } }
        private Page PageInside;
        public Page CurrencePage
        {
            get { return PageInside; }
            set
            {
                PageInside = value;
                // Raised after storing, so listeners that read CurrencePage get the new page.
                OnPropertyChanged(nameof(CurrencePage));
            }
        }

        public PageSelectViewModel()
        {
            PageSwitch = new PageSwitchModel();
            // Starts with a blank Page, so CurrencePage is not null before the first switch.
            PageInside = new Page();
        }
        /// <summary>
        /// The index is stored even when no page is registered for it, so PageIndex can name a page
        /// that is not being shown. It returns true only when CurrencePage changed; an enum value
        /// not listed here returns false and leaves the page as it was.
        /// </summary>
        public bool SetPageIndex(PageSwitchModel.PageType _index)
        {
            bool _ret = false;
            PageSwitch.PageIndex = _index;
            switch (_index)
            {
                case PageSwitchModel.PageType.MainPage:
                    if(PageSwitch.MainPage != null)
                    {
                        CurrencePage = PageSwitch.MainPage;
                        _ret = true;
                    }
                    break;
                case PageSwitchModel.PageType.RecordTimeSettingPage:
                    if (PageSwitch.RecordTimeSettingPage != null)
                    {
                        CurrencePage = PageSwitch.RecordTimeSettingPage;
                        _ret = true;
                    }
                    break;
                case PageSwitchModel.PageType.RecordDeletePage:
                    if (PageSwitch.RecordDeletePage != null)
                    {
                        CurrencePage = PageSwitch.RecordDeletePage;
                        _ret = true;
                    }
                    break;
                case PageSwitchModel.PageType.ResettingPage:
                    if (PageSwitch.ResettingPage != null)
                    {
                        CurrencePage = PageSwitch.ResettingPage;
                        _ret = true;
                    }
                    break;
                case PageSwitchModel.PageType.PasswordResettingPage:
                    if (PageSwitch.PasswordResettingPage != null)
                    {
                        CurrencePage = PageSwitch.PasswordResettingPage;
                        _ret = true;
                    }
                    break;
                case PageSwitchModel.PageType.ConnectModePage:
                    if(PageSwitch.ConnectModePage != null)
                    {
                        CurrencePage = PageSwitch.ConnectModePage;
                        _ret = true;
                    }
                    break;
            }

            return _ret;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises the event with the given property name for any subscribed bindings.
        /// </summary>
        public virtual void OnPropertyChanged(string _PropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(_PropertyName));
        }
    }
}
