/*
 * Exposes the application language for binding: setting it calls App.SetLanguage and then
 * recomputes the two flags from the resulting App.Language.
 */
namespace TimeAdjustTool
{
    class MainWindowViewModel
    {
        public App.AppLanguage AppLanguage
        {
            get
            {
                return App.Language;
            }
            set
            {
                App.SetLanguage(value);
                IsAppLanguageEnglish.Value = (App.Language == App.AppLanguage.English);
                IsAppLanguageJapanese.Value = (App.Language == App.AppLanguage.Japanese);
            }
        }

        /// <summary>
        /// These flags are updated only by the AppLanguage setter, so they reflect the last
        /// language set through this view model.
        /// </summary>
        public ValueEx<bool> IsAppLanguageEnglish { get; private set; } = new ValueEx<bool>();
        public ValueEx<bool> IsAppLanguageJapanese { get; private set; } = new ValueEx<bool>();

        public MainWindowViewModel()
        {

        }
    }
}
