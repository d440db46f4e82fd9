// Stand-in for the maker's framework, which can't be had here: only the members the provider calls.
using System;
using System.Linq;
using System.Text;

namespace GALREVAN.Framework.Common
{
    public static class Utils
    {
        // Each base letter with the Vietnamese letters that carry it under a tone mark, a breve,
        // a circumflex, a horn or a stroke.
        private static readonly (char Letter, string Signed)[] VietnameseLetters =
        {
            ('a', "àáạảãăằắặẳẵâầấậẩẫ"), ('A', "ÀÁẠẢÃĂẰẮẶẲẴÂẦẤẬẨẪ"),
            ('e', "èéẹẻẽêềếệểễ"), ('E', "ÈÉẸẺẼÊỀẾỆỂỄ"),
            ('i', "ìíịỉĩ"), ('I', "ÌÍỊỈĨ"),
            ('o', "òóọỏõôồốộổỗơờớợởỡ"), ('O', "ÒÓỌỎÕÔỒỐỘỔỖƠỜỚỢỞỠ"),
            ('u', "ùúụủũưừứựửữ"), ('U', "ÙÚỤỦŨƯỪỨỰỬỮ"),
            ('y', "ỳýỵỷỹ"), ('Y', "ỲÝỴỶỸ"),
            ('d', "đ"), ('D', "Đ")
        };

        /// <summary>
        /// Replaces each Vietnamese letter with its base letter; every other character stays.
        /// </summary>
        public static string RemoveVietnameseSign(string text)
        {
            var result = new StringBuilder(text.Length);
            foreach (var c in text.Normalize(NormalizationForm.FormC))
            {
                var match = VietnameseLetters.FirstOrDefault(letter => letter.Signed.IndexOf(c) >= 0);
                result.Append(match.Signed == null ? c : match.Letter);
            }

            return result.ToString();
        }
    }
}
