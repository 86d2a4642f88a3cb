/*
 * Chooses one string resource dictionary for a WPF window from the current thread's culture name,
 * or from forceLang when it is non-empty, and merges it into the window's resources. Chinese
 * cultures map to a traditional or a simplified file, six other languages match by prefix, and
 * every other culture falls back to US English.
 */
using System;
using System.Threading;
using System.Windows;

namespace ValroTec.Util
{
    public class MultiLang
    {
        /// <summary>
        /// forceLang must not be null because its Length is read; an empty value keeps the thread
        /// culture.
        /// </summary>
        public static void SetLanguageDictionary(Window win , String forceLang = "")
        {
            ResourceDictionary dict = new ResourceDictionary();
            var currentLanguage = Thread.CurrentThread.CurrentCulture.ToString();
            if (forceLang.Length > 0)
            {
                currentLanguage = forceLang;
            }

            // Every prefix check needs a hyphen, so a bare neutral name such as "ja" or "zh" falls
            // through to the English default.
            if (currentLanguage.StartsWith("zh-"))
            {
                switch (currentLanguage)
                {
                    case "zh-Hant":
                    case "zh-HK":
                    case "zh-MO":
                    case "zh-TW":
                        dict.Source = new Uri("..\\lang\\StringResource.zh-TW.xaml", UriKind.Relative);
                        break;
                    case "zh-CN":
                    case "zh-Hans":
                    case "zh-Hans-HK":
                    case "zh-Hans-MO":
                    case "zh-SG":
                        dict.Source = new Uri("..\\lang\\StringResource.zh-CN.xaml", UriKind.Relative);
                        break;
                    // Any Chinese name not listed, such as "zh-Hant-TW", gets simplified Chinese.
                    default:
                        dict.Source = new Uri("..\\lang\\StringResource.zh-CN.xaml", UriKind.Relative);
                        break;
                }
            }
            else if (currentLanguage.StartsWith("ja-"))
            {
                dict.Source = new Uri("..\\lang\\StringResource.ja-JP.xaml", UriKind.Relative);
            }
            else if (currentLanguage.StartsWith("de-"))
            {
                dict.Source = new Uri("..\\lang\\StringResource.de.xaml", UriKind.Relative);
            }
            else if (currentLanguage.StartsWith("fr-"))
            {
                dict.Source = new Uri("..\\lang\\StringResource.fr.xaml", UriKind.Relative);
            }
            else if (currentLanguage.StartsWith("es-"))
            {
                dict.Source = new Uri("..\\lang\\StringResource.es.xaml", UriKind.Relative);
            }
            else if (currentLanguage.StartsWith("ko-"))
            {
                dict.Source = new Uri("..\\lang\\StringResource.ko.xaml", UriKind.Relative);
            }
            else if (currentLanguage.StartsWith("ru-"))
            {
                dict.Source = new Uri("..\\lang\\StringResource.ru.xaml", UriKind.Relative);
            }
            else 
            {
                dict.Source = new Uri("..\\lang\\StringResource.en-US.xaml", UriKind.Relative);
            }

            // Each call adds another dictionary instead of replacing the old one; where keys
            // repeat, WPF uses the dictionary added last.
            win.Resources.MergedDictionaries.Add(dict);
        }
    }
}
