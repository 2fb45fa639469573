using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RegistryScanner
{
    /// <summary>
    /// The member names match the data-type checkbox names in SearchWindow.
    /// </summary>
    public enum DataType {
        Keys, Values, Data
    }

    /// <summary>
    /// Interaction logic for SearchWindow.xaml
    /// </summary>
    public partial class SearchWindow : Window
    {
        #region Private fields
        /// <summary>
        /// Option for the research
        /// </summary>
        private SearchOption option;
        #endregion

        /// <summary>
        /// Ctor of SearchWindow. Only for research waindow
        /// </summary>
        public SearchWindow()
        {
            InitializeComponent();
            // The search box gets focus so typing can start immediately.
            txtString.Focus();
        }


        /// <summary>
        /// Check input data and pass it to the main window (Owner)
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Instance the option
            option = new SearchOption(txtString.Text);

            // The whole visual tree is walked, so checked boxes are found at any nesting depth.
            foreach(var ck in FindVisualChildren<CheckBox>(this))
            {
                if(ck.IsChecked == true)
                {
                    // Names of up to six characters are data types (Keys, Values, Data), and
                    // longer ones are hives such as HKEY_USERS. Other names, like cbExactMatch,
                    // match neither switch and are ignored.
                    if(ck.Name.Length <= 6)
                    {
                        switch(ck.Name)
                        {
                            case "Keys": option.WhatSearch.Add(DataType.Keys); break;
                            case "Values": option.WhatSearch.Add(DataType.Values); break;
                            case "Data": option.WhatSearch.Add(DataType.Data); break;
                        }
                    }
                    else
                    {
                        switch(ck.Name)
                        {
                            case "HKEY_CLASSES_ROOT": option.WhereSearch.Add(RegistryHive.ClassesRoot); break;
                            case "HKEY_CURRENT_USER": option.WhereSearch.Add(RegistryHive.CurrentUser); break;
                            case "HKEY_LOCAL_MACHINE": option.WhereSearch.Add(RegistryHive.LocalMachine); break;
                            case "HKEY_USERS": option.WhereSearch.Add(RegistryHive.Users); break;
                            case "HKEY_CURRENT_CONFIG": option.WhereSearch.Add(RegistryHive.CurrentConfig); break;
                        }
                    }
                }
            }

            // Se l'opzione è ok chiudi, altrimenti mostra messaggio di errore e blocca la chiusura
            if(option.IsOk)
            {
                // ExactMatch is set only once validation has passed.
                option.ExactMatch = cbExactMatch.IsChecked.Value;
                // Closing raises Window_Closing, which hands the option to the owner MainWindow.
                Close();
            }
            else
                MessageBox.Show(FindResource("optionsError").ToString(), "ERROR", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        #region VisualTreeHelper metohds
        /// <summary>
        /// Search children of <typeparamref name="T"/>'s type of the dependency object
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if(depObj != null)
            {
                // This is a depth-first search: each child is yielded before its own descendants.
                for(int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if(child is T typedChild)
                        yield return typedChild;

                    foreach(T childOfChild in FindVisualChildren<T>(child))
                        yield return childOfChild;
                }
            }
        }
        #endregion

        /// <summary>
        /// Allow Enter for confirm and close window
        /// </summary>
        private void EnterPress(object sender, KeyEventArgs e)
        {
            // The event args are passed as null, and btnOk_Click never reads them.
            if(e.Key == Key.Return)
                btnOk_Click(sender, null);
        }

        /// <summary>
        /// Send current option to owner window
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            (Owner as MainWindow).SetOptionSearch(option);
        }
    }
}
