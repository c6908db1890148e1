using UnityEngine;
using I2.Loc;
using UnityEngine.UI;

namespace Solvira.Device.Platform.Internal.UI
{
    [ExecuteInEditMode]
    public class TranslateText : MonoBehaviour
    {
        [TextArea(3, 10)]
        public string EnglishText;
        [TextArea(3, 10)]
        public string FrenchText;

        private void Start()
        {
            GetComponent<Text>().text = (LocalizationManager.CurrentLanguage == "French") ? FrenchText : EnglishText;
        }

        private void Update()
        {
#if UNITY_EDITOR
            Start();
#endif
        }

        public static string GetTranslation(string EN, string FR)
        {
            return (LocalizationManager.CurrentLanguage == "French") ? FR : EN;
        }
    }
}
