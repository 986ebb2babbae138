// stand-in for I2 Localization (I2.Loc)
using System.Collections.Generic;

namespace I2.Loc
{
    /// <summary>
    /// A localization term; reads as its translation.
    /// </summary>
    [System.Serializable]
    public struct LocalizedString
    {
        public string mTerm;

        public LocalizedString(string term)
        {
            mTerm = term;
        }

        public static implicit operator string(LocalizedString s)
        {
            return s.ToString();
        }

        public static implicit operator LocalizedString(string term)
        {
            return new LocalizedString(term);
        }

        public override string ToString()
        {
            return LocalizationManager.GetTranslation(mTerm);
        }
    }

    public static class LocalizationManager
    {
        // term -> text of the current language; the viewer loads no language source
        private static readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

        public static string GetTranslation(string Term)
        {
            if (Term != null && m_translations.TryGetValue(Term, out var translation))
            {
                return translation;
            }
            return Term;
        }
    }
}
