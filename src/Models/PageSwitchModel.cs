/*
 * Holds one nullable WPF Page per screen and a PageIndex naming the current one. PageType values
 * from 1 carry the same names as the Page fields.
 */
using System.Windows.Controls;

namespace LogReader.Models {
  public class PageSwitchModel {

    public Page? MainPage = null;
    public Page? RecordTimeSettingPage = null;
    public Page? RecordDeletePage = null;
    public Page? ResettingPage = null;
    public Page? PasswordResettingPage = null;
    public Page? ConnectModePage = null;

    public enum PageType : int {
      UnknowPage = 0,
      MainPage = 1,
      RecordTimeSettingPage,
      RecordDeletePage,
      ResettingPage,
      PasswordResettingPage,
      ConnectModePage,
    }

    /// <summary>
    /// Defaults to UnknowPage (0); the setter accepts any value unchecked.
    /// </summary>
    private PageType PageIndexInside;
    public PageType PageIndex {
      get {
        return PageIndexInside;
      }
      set {
        PageIndexInside = value;
      }
    }

    public PageSwitchModel() { 
    }
  }
}
