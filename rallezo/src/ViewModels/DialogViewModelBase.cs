/*
 * Base for dialog content view models, holding the header string that DialogWindowViewModel copies
 * when wrapping it.
 */
namespace rallezo.ViewModels
{
    public class DialogViewModelBase : ViewModelBase
    {
        #region Members

        protected string _header;

        #endregion

        #region Properties

        public string Header
        {
            get { return _header; }
            set { _header = value; }
        }

        #endregion
    }
}
