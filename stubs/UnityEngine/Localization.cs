// Stands in for the I2 Localization package's LocalizationManager.
namespace I2.Loc
{
    public static class LocalizationManager
    {
        public static string CurrentLanguage { get; set; } = "English";
    }
}
