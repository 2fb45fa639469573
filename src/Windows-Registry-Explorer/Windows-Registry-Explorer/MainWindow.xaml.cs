/*
 * Runs a registry search over the chosen hives, one long-running task per hive, and lists the
 * matching keys and values for sorting, pausing, stopping and deleting. btnSearch_Click clears
 * option and opens SearchWindow modally, and only starts the tasks if option is then non-null with
 * IsOk set (SetOptionSearch is the public setter). Each task walks its hive recursively in
 * RegistrySearch and adds matches to foundKeys under a lock, while a one-second timer shows the
 * count and elapsed time. A follow-up task waits for all hive tasks (or cancellation) and then
 * restores the buttons and binds the results on the UI thread. The pause event and the
 * cancellation token are the state that the buttons share with the running tasks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using DesktopBridge;
using RegistryScanner.Properties;

namespace RegistryScanner {
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Shared by every search task; listKeys is refreshed by setting ItemsSource to null and
        /// back to this list, because assigning the same reference again would not count as a
        /// change.
        /// </summary>
        private List<RegKey> foundKeys = new List<RegKey>();
        /// <summary>
        /// Current search settings; null until a dialog sets it, and read by RegistrySearch and by
        /// the export path in RegistryDelete.
        /// </summary>
        private SearchOption option;
        /// <summary>
        /// One task per hive in option.WhereSearch, rebuilt for each search.
        /// </summary>
        private Task[] searchTasks;
        /// <summary>
        /// Starts signalled so searches run freely; Reset pauses them, because each RegistrySearch
        /// call blocks on Wait before visiting a key.
        /// </summary>
        private ManualResetEventSlim pause = new ManualResetEventSlim(true);
        /// <summary>
        /// Replaced by each new search; Stop and window closing cancel it.
        /// </summary>
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Copy of tokenSource.Token that the tasks and RegistrySearch check.
        /// </summary>
        private CancellationToken token;
        /// <summary>
        /// Header last clicked and its direction, so a second click on the same header flips the
        /// order.
        /// </summary>
        private GridViewColumnHeader lastSelectedHeader = null;
        private ListSortDirection lastDirection = ListSortDirection.Ascending;
        /// <summary>
        /// Measures search time; stopped while paused so paused time is not counted.
        /// </summary>
        private Stopwatch watcher = new Stopwatch();
        /// <summary>
        /// Background-priority timer, given a one-second interval in the constructor, that updates
        /// the count and elapsed labels during a search.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Background);
        /// <summary>
        /// Folder picker for the .reg backups written before deletion.
        /// </summary>
        private System.Windows.Forms.FolderBrowserDialog saveFile = new System.Windows.Forms.FolderBrowserDialog();

        public MainWindow() {
            InitializeComponent();

            saveFile.ShowNewFolderButton = true;
            // FindResource throws if the key is missing from the resource dictionaries.
            saveFile.Description = FindResource("saveDialogDescription").ToString();

            //Nasconde le varie griglie
            progressBar.Visibility = Visibility.Collapsed;
            gridList.Visibility = Visibility.Collapsed;
            count.Visibility = Visibility.Collapsed;
            // Created here so later code can set ProgressState without null checks.
            this.TaskbarItemInfo = new TaskbarItemInfo();

            //Evita che ci sia la textbox prefocused al rendering in altro modo
            btnSearch.Focus();
            timer.Tick += Timer_Tick;
            timer.Interval = new TimeSpan(0, 0, 1);
        }

        private void Timer_Tick(object sender, EventArgs e) {
            // A DispatcherTimer already ticks on the UI thread; BeginInvoke just queues the label
            // update at Background priority.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                count.Content = foundKeys.Count;
                elapsed.Content = watcher.FormatElapsed();
            }));
        }

        /// <summary>
        /// Swaps in new settings and drops the previous results, then forces a garbage collection
        /// after the clear.
        /// </summary>
        public void SetOptionSearch(SearchOption option) {
            this.option = option;
            foundKeys.Clear();
            GC.Collect();
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e) {
            // Cleared first so that closing the dialog without setting new options leaves option
            // null and starts nothing.
            option = null;
            SearchWindow wnd = new SearchWindow();
            wnd.Owner = this;
            wnd.ShowDialog();


            // A null option or IsOk false skips the whole search setup.
            if(option?.IsOk ?? false) {
                //Abilita le zone che riportano lo stato della ricerca. E disabilita i comandi propri di essa e le pulsanti associate ad essa
                count.Visibility = Visibility.Visible; count.Content = "0"; elapsed.Content = "";
                gridList.Visibility = Visibility.Visible; progressBar.Visibility = Visibility.Visible;
                btnSearch.IsEnabled = false; btnStop.IsEnabled = true; btnPause.IsEnabled = true;
                listKeys.ItemsSource = null;

                //Mi salvo in un array i task di ricerca, in modo da salvarmeli e gestirli successivamente
                this.searchTasks = new Task[option.WhereSearch.Count];
                this.tokenSource = new CancellationTokenSource();
                this.token = tokenSource.Token;
                this.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
                watcher.Restart(); timer.Start();

                //Lancia i vari task, uno per ogni valore nella lista dove cercare
                for(int i = 0; i < searchTasks.Length; i++) {
                    // The hive is passed as task state, evaluated now, so the lambda never reads
                    // the loop variable i, which would be out of range once the loop ends. The
                    // 64-bit view on a 64-bit OS shows native keys rather than the redirected
                    // 32-bit ones.
                    searchTasks[i] = new Task(hive => {
                        RegistrySearch(RegistryKey.OpenBaseKey((RegistryHive)hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32));
                    }, option.WhereSearch[i], token, TaskCreationOptions.LongRunning);
                    searchTasks[i].Start();
                }

                //Crea il task per consolidare la ricerca: alla fine mostro l'effettivo risultato e abilito nuovamente i comandi di ricerca
                Task.Factory.StartNew(() => {
                    try {
                        // Throws OperationCanceledException when Stop is pressed, or
                        // AggregateException if a task failed; the empty catch lets the restore
                        // code run either way.
                        Task.WaitAll(searchTasks, token);
                    } catch { }

                    watcher.Stop(); timer.Stop();
                    // Invoke marshals back to the UI thread, since the controls cannot be touched
                    // from this task.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => {
                        elapsed.Content = watcher.FormatElapsed();
                        progressBar.Visibility = Visibility.Hidden;
                        TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
                        btnSearch.IsEnabled = true; btnStop.IsEnabled = false; btnPause.IsEnabled = false;
                        btnPause.Content = FindResource("btnPause.Text").ToString();
                        listKeys.ItemsSource = null;
                        // Results appear in the list only here, on pause and after deletions;
                        // while the search runs, only the count label changes.
                        listKeys.ItemsSource = foundKeys;
                    }));
                }, TaskCreationOptions.PreferFairness);
            }

        }

        /// <summary>
        /// Set comes first so tasks blocked in pause.Wait wake up, reach the cancellation check and
        /// return; otherwise a paused search could never end.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e) {
            pause.Set();
            tokenSource.Cancel();
        }

        /// <summary>
        /// Pausing binds the partial results so they can be browsed; resuming restarts the
        /// stopwatch from where it stopped.
        /// </summary>
        private void btnPause_Click(object sender, RoutedEventArgs e) {
            if(pause.IsSet) {
                pause.Reset();
                watcher.Stop();

                listKeys.ItemsSource = null;
                listKeys.ItemsSource = foundKeys;
                btnPause.Content = FindResource("btnResume.Text").ToString();
                progressBar.Visibility = Visibility.Hidden;
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Paused;
            } else {
                pause.Set();
                watcher.Start();
                btnPause.Content = FindResource("btnPause.Text").ToString();
                progressBar.Visibility = Visibility.Visible;
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
            }
        }

        /// <summary>
        /// Called from a background task. With export, it creates a subfolder named after the
        /// search string in the chosen folder and runs reg.exe export for each key, waiting for it
        /// to exit before deleting that key; one Process object is restarted with new arguments
        /// each time.
        /// </summary>
        private void RegistryDelete(List<RegKey> toRemove, bool export) {
            Process process = null;
            if(export) {
                DirectoryInfo info = new DirectoryInfo(saveFile.SelectedPath);
                info.CreateSubdirectory(option.StringToSearch);
                process = new Process();
                process.StartInfo.FileName = @"C:\Windows\System32\reg.exe";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            }

            foreach(RegKey key in toRemove) {
                if(export) {
                    // The file name is the last segment of the key path:
                    // "HKEY_CURRENT_USER\Software\Foo" is exported to <folder>\<search>\Foo.reg,
                    // and /y overwrites an existing file without prompting.
                    process.StartInfo.Arguments = "export " + QuoteArgument(key.Name) + " " + QuoteArgument(saveFile.SelectedPath + "\\" + option.StringToSearch + "\\" + key.Name.Remove(0, key.Name.LastIndexOf("\\") + 1) + ".reg") + " /y";
                    process.Start();
                    process.WaitForExit();
                }
                if(key.DeleteKey()) {
                    // Only after a successful delete, the key and the entries under it are dropped
                    // by name prefix, so deleting "...\Foo" also removes listed "...\Foo\Bar".
                    foundKeys.RemoveAll(k => k.Name.StartsWith(key.Name));
                }
            }

            // Marshalled through the list's dispatcher because this method runs off the UI thread.
            listKeys.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => {
                listKeys.ItemsSource = null;
                listKeys.ItemsSource = foundKeys;
            }));
        }

        /// <summary>
        /// Wraps the value in quotes using the Windows command-line escaping rules. Backslashes
        /// count as literal unless a quote follows, so those before a quote are doubled plus one,
        /// and trailing ones are doubled so they do not escape the closing quote. Example: C:\dir\
        /// gives "C:\dir\\", and a\"b gives "a\\\"b".
        /// </summary>
        private static string QuoteArgument(string value) {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach(char c in value) {
                if(c == '\\') {
                    backslashes++;
                    continue;
                }
                if(c == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                quoted.Append(c);
                backslashes = 0;
            }
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Depth-first walk of one key and its subtree. Each call waits out a pause, returns
        /// quietly if the search was cancelled, collects matching values, records the key if it
        /// matched, then recurses into the readable subkeys; recursion depth follows key depth.
        /// </summary>
        private void RegistrySearch(RegistryKey startKey) {
            pause.Wait();

            try {
                token.ThrowIfCancellationRequested();
            } catch(OperationCanceledException) {
                return;
            }

            // A wrapper is built for every visited key but kept only if it matches.
            RegKey key = new RegKey(startKey);

            //Se devo ritornare anche i keyvalues che soddisfano la ricerca, lo faccio prima, altrimenti cerco le subkeys direttamente
            if(option.WhatSearch.Contains(DataType.Values) || option.WhatSearch.Contains(DataType.Data)) {
                foreach(string value in startKey.GetValueNames()) {
                    // Keeps a value from being added twice when both its name and its data match.
                    bool added = false;
                    string data = startKey.GetValue(value)?.ToString();

                    //Se cerco nel nome del KeyValue, oppure nel suo valore effettivo
                    if(option.WhatSearch.Contains(DataType.Values)) {
                        //Se cerco un match esatto, non case sensitive, o con il .contains
                        if((!option.ExactMatch && value.IndexOf(option.StringToSearch, StringComparison.CurrentCultureIgnoreCase) != -1) || (option.ExactMatch && value.Equals(option.StringToSearch))) {
                            // Non-exact matching is a case-insensitive substring search in the
                            // current culture, while exact matching is case-sensitive equality:
                            // for "path", non-exact finds "SystemPath" and "Path", exact only
                            // "path".
                            added = true;
                            key.AddValue(value, startKey.GetValueKind(value).ToString(), data);
                        }
                    }
                    // Data is tested only when the name has not already matched and the value is
                    // not null.
                    if(option.WhatSearch.Contains(DataType.Data) && !added && data != null) {
                        //Se cerco un match esatto, non case sensitive, o con il .contains
                        if((!option.ExactMatch && data.IndexOf(option.StringToSearch, StringComparison.CurrentCultureIgnoreCase) != -1) || (option.ExactMatch && data.Equals(option.StringToSearch))) {
                            key.AddValue(value, startKey.GetValueKind(value).ToString(), data);
                        }
                    }
                }
            }

            //Se ho dei key value o se la chiave soddisfa la ricerca, lo aggiungo alla lista dei risultati
            if(key.Values.Count > 0 || (option.WhatSearch.Contains(DataType.Keys) &&
                ((!option.ExactMatch && startKey.Name.IndexOf(option.StringToSearch, StringComparison.CurrentCultureIgnoreCase) != -1) ||
                (option.ExactMatch && startKey.Name.Substring(startKey.Name.LastIndexOf("\\") + 1, startKey.Name.Length - startKey.Name.LastIndexOf("\\") - 1).Equals(option.StringToSearch))))) {
                // Reached when a value matched or the key name matched. Non-exact key matching
                // searches the full path, so a parent's name matches every descendant, while exact
                // matching compares only the last segment. The lock is needed because several hive
                // tasks add at once.
                lock(foundKeys) {
                    foundKeys.Add(key);
                }
            }

            //Effettua la medesima ricerca su ogni subkey.
            List<string> subKeys = new List<string>(startKey.GetSubKeyNames());
            // Only at the HKLM root are these two subkeys left out of the walk; Remove does
            // nothing if a name is absent.
            if(startKey.Name == "HKEY_LOCAL_MACHINE") {
                subKeys.Remove("BCD00000000");
                subKeys.Remove("SECURITY");
            }

            foreach(string subKey in subKeys) {
                RegistryKey child = null;
                try {
                    // Opened read-only; keys that deny access throw SecurityException and are
                    // skipped, as are keys that return null, for instance if one vanished after it
                    // was listed.
                    child = startKey.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                } catch(SecurityException) { }
                if(child != null) {
                    RegistrySearch(child);
                }
            }
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e) {
            GridViewColumnHeader column;

            // The padding header is the filler to the right of the last column and has no column
            // to sort.
            if((column = e.OriginalSource as GridViewColumnHeader) != null && column.Role != GridViewColumnHeaderRole.Padding) {
                ListSortDirection sortDirection;
                // A newly clicked column starts ascending; clicking the same column again flips
                // the direction.
                if(column != lastSelectedHeader)
                    sortDirection = ListSortDirection.Ascending;
                else {
                    if(lastDirection == ListSortDirection.Ascending)
                        sortDirection = ListSortDirection.Descending;
                    else
                        sortDirection = ListSortDirection.Ascending;
                }

                string sortBy = string.Empty;
                // Columns drawn with a template selector sort by their header text, which must
                // then name a property; others sort by their binding path; a column with neither
                // is ignored and the sort state is left unchanged.
                if(column.Column.CellTemplateSelector != null) {
                    sortBy = column.Column.Header.ToString();
                } else if(column.Column.DisplayMemberBinding != null) {
                    sortBy = ((Binding)column.Column.DisplayMemberBinding).Path.Path;
                } else
                    return;

                Sort(sortBy, sortDirection);

                //Aggiunge il template acceso alla colonna su cui applico l'ordinamento, rimuove quello dalle colonne prima selezionate
                if(sortDirection == ListSortDirection.Ascending) {
                    column.Column.HeaderTemplate = FindResource("HeaderTemplateArrowUp") as DataTemplate;
                } else {
                    column.Column.HeaderTemplate = FindResource("HeaderTemplateArrowDown") as DataTemplate;
                }
                // Only the current sort column keeps its arrow template.
                if(lastSelectedHeader != null && lastSelectedHeader != column) {
                    lastSelectedHeader.Column.HeaderTemplate = null;
                }


                lastSelectedHeader = column;
                lastDirection = sortDirection;
            }
        }

        private void Sort(string sortBy, ListSortDirection direction) {
            // Sorts the default view of the bound list, not the list itself.
            ICollectionView dataView = CollectionViewSource.GetDefaultView(listKeys.ItemsSource);

            // Cleared first so that only one sort key is active at a time.
            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }

        private void Window_Closing(object sender, CancelEventArgs e) {
            try {
                // tokenSource is null if no search ever ran; the empty catch absorbs that case.
                tokenSource.Cancel();
            } catch { }
        }

        private void ctxDeleteKey_Click(object sender, RoutedEventArgs e) {
            if(MessageBox.Show(FindResource("removeKeysQuestion").ToString(), "WARNING", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                if(listKeys.SelectedItems.Count > 0) {
                    // The folder dialog opens only after a yes to the backup question; cancelling
                    // it still deletes, just without export.
                    bool export = MessageBox.Show(FindResource("backupKeysQuestion").ToString(), "ATTENTION", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes &&
                        saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK;

                    //Creo una copia fissa, altrimenti la collection delle selezioni viene azzerata dopo il primo passo dello stesso foreach
                    RegKey[] toRemove = new RegKey[listKeys.SelectedItems.Count];
                    // The copy is needed because the selection may change as the list is rebound
                    // during deletion.
                    listKeys.SelectedItems.CopyTo(toRemove, 0);

                    // Runs off the UI thread so waiting on reg.exe does not freeze the window.
                    Task.Factory.StartNew(() => {
                        RegistryDelete(new List<RegKey>(toRemove), export);
                    });
                }
            }
        }

        private void ctxDeleteValue_Click(object sender, RoutedEventArgs e) {
            // With several keys selected, SelectedItem is the first selected one.
            RegKey key = listKeys.SelectedItem as RegKey;
            foreach(RegValue value in listKeyValues.SelectedItems) {
                key.DeleteValue(value);
            }

            //Ricarica da zero la lista dei value delle key selezionate
            listKeys.SelectedItem = null;
            // Setting null and then the key again counts as a selection change, which reloads the
            // values list.
            listKeys.SelectedItem = key;
        }

        private void listKeys_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            // Delete is offered only when at least one key is selected.
            if(listKeys.SelectedItems.Count == 0)
                ctxDeleteKey.IsEnabled = false;
            else
                ctxDeleteKey.IsEnabled = true;
        }

        private void listKeyValues_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            // Same rule for the values list.
            if(listKeyValues.SelectedItems.Count == 0)
                ctxDeleteValue.IsEnabled = false;
            else
                ctxDeleteValue.IsEnabled = true;
        }

        /// <summary>
        /// Does nothing when no key is selected.
        /// </summary>
        private void ctxOpenInRegedit_Click(object sender, RoutedEventArgs e) {
            (listKeys.SelectedItem as RegKey)?.OpenInRegedit();
        }

        private void Window_ContentRendered(object sender, EventArgs e) {
            // Under the packaged app, the key and value context menus are hidden.
            if(new Helpers().IsRunningAsUwp()) {
                ctxKeys.Visibility = Visibility.Collapsed;
                ctxValues.Visibility = Visibility.Collapsed;
            }
            // Opens the search dialog as soon as the window is first shown; the handler never
            // reads its event args, so passing null is harmless.
            btnSearch_Click(this, null);
        }
    }
}
