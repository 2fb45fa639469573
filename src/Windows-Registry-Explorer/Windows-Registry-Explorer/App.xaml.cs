/*
 * Switches the UI language by finding the merged resource dictionary whose source matches the
 * culture, falling back to en-US, and moving it to the end of the merged list. It then sets the
 * thread's culture to match.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace RegistryScanner
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Uses the thread's culture name: "it-IT" looks for Languages/it-IT.xaml.
            SelectCulture(Thread.CurrentThread.CurrentCulture.Name);
        }

        public static void SelectCulture(string culture)
        {
            // List of all merged dictionaries
            List<ResourceDictionary> dictionaryList = new List<ResourceDictionary>();

            foreach (ResourceDictionary dictionary in Current.Resources.MergedDictionaries)
            {
                dictionaryList.Add(dictionary);
            }

            string requestedCulture = $"Languages/{culture}.xaml";

            var resourceDictionary = dictionaryList.FirstOrDefault(d =>
            {
                return d.Source.OriginalString == requestedCulture;
            });

            // Lingua non trovata, impostarla su EN
            if (resourceDictionary == null)
            {
                requestedCulture = "Languages/en-US.xaml";
                // Culture is reset too, so the thread culture set below matches the fallback
                // dictionary.
                culture = "en-US";

                resourceDictionary = dictionaryList.FirstOrDefault(d =>
                {
                    return d.Source.OriginalString == requestedCulture;
                });
            }

            if (resourceDictionary != null)
            {
                // Remove then Add moves the dictionary to the end. WPF takes a key from the last
                // merged dictionary that defines it, so these strings win.
                Current.Resources.MergedDictionaries.Remove(resourceDictionary);
                Current.Resources.MergedDictionaries.Add(resourceDictionary);
            }

            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(culture);
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(culture);
        }



    }
}
