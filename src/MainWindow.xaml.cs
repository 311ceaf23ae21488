/*
 * The sheet window lists the loaded sheets, filtered by folder and discipline, and shows the
 * fields of a single selected sheet. Its buttons start jobs in Methods through runJob, which keeps
 * one CancellationTokenSource in cts: while cts is set, every other job button does nothing, and
 * the Cancel button and closing the window signal it. After each job the results log is shown and
 * the filters are reloaded. The field action button and a change of selection call Methods
 * directly and do not go through runJob. A single window is kept in s_window; OpenWindow reuses
 * it, and OnClosed clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using WelleZo.Models;

namespace WelleZo
{
    /// <summary>
    /// The sheet window. The Methods write lblProgress, expendResults and lviewFields through
    /// s_window, so every job is awaited here on the UI thread.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by OpenWindow and cleared in OnClosed, so it is non-null only while a window is
        /// open.
        /// </summary>
        public static MainWindow s_window;
        private CancellationTokenSource cts;

        public MainWindow()
        {
            InitializeComponent();
            lviewSheets.ItemsSource = Globals.SheetList;
            // Sheet raises no change notifications, so the filter is evaluated again only when
            // applyFilter calls Items.Refresh, not when propShowinWindow changes.
            lviewSheets.Items.Filter = x => ((Sheet)x).propShowinWindow;
            // The list view is bound to the collection FieldList holds at this moment; a later
            // assignment to FieldList through its setter would leave this view showing the old
            // collection.
            lviewFields.ItemsSource = Globals.FieldList;
            FolderItem root = Methods.getWorksetTree();
            // Without a root, the tree stays empty and btnLoadSheets_Click passes an empty file
            // list.
            if (root != null)
            {
                treeWorkset.ItemsSource = new List<FolderItem>() { root };
            }
            // This gives the combo boxes their lists and selects "All" in both before the first
            // filtering.
            refreshFilters();
        }

        public static void OpenWindow(string unparsed)
        {
            // A second call only brings the open window forward; setupGlobals is not run again.
            if (s_window != null)
            {
                s_window.Activate();
                return;
            }

            // setupGlobals runs before the constructor, because the constructor binds the global
            // sheet and field lists and reads the filter lists.
            Methods.setupGlobals();
            s_window = new MainWindow();
            s_window.Show();
        }

        public static void CloseWindow(string unparsed)
        {
            if (s_window != null)
            {
                s_window.Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            if (cts != null)
            {
                // Cancelling lets a running job stop. s_window is cleared next, so the following
                // OpenWindow builds a new window.
                cts.Cancel();
            }
            s_window = null;
            base.OnClosed(e);
        }

        /// <summary>
        /// Runs one job at a time: clears the results log, awaits the job with a new token and
        /// then shows the log, resets the wait cursor and refreshes the filters and the sheet list.
        /// After a job that changes several sheets, the selected sheet's fields are shown again.
        /// </summary>
        private async Task runJob(Func<CancellationToken, Task> job, bool showSelectedFields = false)
        {
            if (cts != null)
            {
                // A click while a job is awaited is dropped without a message.
                return;
            }

            // The log is cleared first, so the text shown afterwards belongs to this job only.
            Globals.strResultsList = "";
            txtResults.Text = "";
            cts = new CancellationTokenSource();
            try
            {
                await job(cts.Token);
                // A job that sees its token and returns without throwing is still reported as
                // cancelled.
                if (cts.IsCancellationRequested)
                {
                    lblProgress.Content = "Cancelled";
                }
            }
            catch (OperationCanceledException)
            {
                lblProgress.Content = "Cancelled";
            }
            catch (Exception ex)
            {
                // An exception leaving an async void handler would end the host application.
                lblProgress.Content = ex.Message;
            }
            finally
            {
                // cts is cleared in finally, so a job that threw still lets the next one start.
                cts = null;
                Mouse.OverrideCursor = null;
                txtResults.Text = Globals.strResultsList;
                refreshFilters();
                // With several sheets selected, the field list is left as the job left it.
                if (showSelectedFields && lviewSheets.SelectedItems.Count == 1)
                {
                    Methods.refreshFieldListDisplay((Sheet)lviewSheets.SelectedItem);
                }
            }
        }

        /// <summary>
        /// Reloads the filter lists (a job may have rebuilt them), keeps the chosen entries when
        /// they still exist, and filters the sheet list again.
        /// </summary>
        private void refreshFilters()
        {
            // The selections are read before the sources are reset, because setting ItemsSource to
            // null clears SelectedItem.
            string folder = cboxFolder.SelectedItem as string;
            string discipline = cboxDiscipline.SelectedItem as string;
            // Setting null first makes the combo box read the list again even when the same List
            // object is assigned back; a List raises no change notifications of its own.
            cboxFolder.ItemsSource = null;
            cboxDiscipline.ItemsSource = null;
            cboxFolder.ItemsSource = Globals.EngFolders;
            cboxDiscipline.ItemsSource = Globals.DisciplineFolders;
            // Example: a folder that a job removed from EngFolders, or no selection at the first
            // call, falls back to "All".
            cboxFolder.SelectedItem = Globals.EngFolders.Contains(folder) ? folder : "All";
            cboxDiscipline.SelectedItem = Globals.DisciplineFolders.Contains(discipline) ? discipline : "All";
            applyFilter();
        }

        private void applyFilter()
        {
            // Either combo box can be without a selection while refreshFilters is resetting them.
            if (cboxFolder.SelectedItem == null || cboxDiscipline.SelectedItem == null)
            {
                return;
            }

            Methods.filterSheets((string)cboxFolder.SelectedItem, (string)cboxDiscipline.SelectedItem);
            lviewSheets.Items.Refresh();
        }

        private void cboxFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            applyFilter();
        }

        private void lviewSheets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With several sheets selected, the field list keeps showing what it showed before.
            if (lviewSheets.SelectedItems.Count == 1)
            {
                Methods.refreshFieldListDisplay((Sheet)lviewSheets.SelectedItem);
            }
        }

        private void btnFieldAction_Click(object sender, RoutedEventArgs e)
        {
            Sheet sheet = lviewSheets.SelectedItem as Sheet;
            Field field = ((Button)sender).DataContext as Field;
            if (sheet == null || field == null)
            {
                return;
            }

            // The names are compared without regard to case; the Sheet Range field gets a range
            // action and every other field gets a scale action, and each as cast gives null when
            // the selected action is of the other type.
            if (field.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper())
            {
                // This runs outside runJob: the UI thread is blocked, nothing can cancel it and
                // the log is not cleared first, so the text shown at the end also holds earlier
                // entries.
                Methods.setSheetTitleRange(sheet, field.propselAction as SheetRangeAction, false, true);
            }
            else
            {
                Methods.setSheetScale(sheet, field.propselAction as ScaleInfoAction, false, true);
            }
            txtResults.Text = Globals.strResultsList;
        }

        private async void btnVerify_Click(object sender, RoutedEventArgs e)
        {
            Sheet sheet = lviewSheets.SelectedItem as Sheet;
            if (sheet != null)
            {
                // VerifySheet runs synchronously before Task.FromResult wraps its result, so the
                // token is never passed to it and Cancel cannot stop it; the same holds for the
                // other wrapped jobs below.
                await runJob(ct => Task.FromResult(Methods.VerifySheet(sheet, true, out _)));
            }
        }

        private async void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            Sheet sheet = lviewSheets.SelectedItem as Sheet;
            if (sheet != null)
            {
                await runJob(ct => Task.FromResult(Methods.RefreshSheet(sheet, true)));
            }
        }

        private async void btnVerifyAll_Click(object sender, RoutedEventArgs e)
        {
            await runJob(ct =>
            {
                Methods.VerifyAllDisplayed();
                return Task.CompletedTask;
            }, true);
        }

        private async void btnRefreshAll_Click(object sender, RoutedEventArgs e)
        {
            await runJob(ct =>
            {
                Methods.RefreshAllDisplayed();
                return Task.CompletedTask;
            }, true);
        }

        private async void btnUpdateValues_Click(object sender, RoutedEventArgs e)
        {
            Sheet sheet = lviewSheets.SelectedItem as Sheet;
            if (sheet != null)
            {
                // ToList hands the job a separate list, but the Field objects in it are the same
                // ones the window shows.
                await runJob(ct => Methods.updateItemType(sheet, Globals.FieldList.ToList(), ct));
            }
        }

        private async void btnApplySelected_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied before the job starts, so a change of selection while the
            // job is awaited does not change the sheets it works on.
            List<object> selected = lviewSheets.SelectedItems.Cast<object>().ToList();
            // IsChecked is a nullable bool and is passed on as it is.
            await runJob(ct => Methods.bulkActionSelected(chkUpdateRanges.IsChecked, chkUpdateScales.IsChecked, ct,
                selected), true);
        }

        private async void btnApplyAll_Click(object sender, RoutedEventArgs e)
        {
            await runJob(ct => Methods.bulkActionAllDisplayed(chkUpdateRanges.IsChecked, chkUpdateScales.IsChecked, ct), true);
        }

        private async void btnAgencyBoxes_Click(object sender, RoutedEventArgs e)
        {
            await runJob(ct => Methods.updateforAgencyCell(ct), true);
        }

        private async void btnExport_Click(object sender, RoutedEventArgs e)
        {
            await runJob(ct => Methods.exporttoExcel(ct));
        }

        private async void btnImport_Click(object sender, RoutedEventArgs e)
        {
            // The window handle is read here on the UI thread, before the job starts.
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            await runJob(ct => Methods.importfromExcel(hWnd, ct), true);
        }

        private async void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            await runJob(ct => Methods.loadfromExcel(hWnd, ct));
        }

        private async void btnLoadSheets_Click(object sender, RoutedEventArgs e)
        {
            // Checked files are gathered from the whole tree before the job starts.
            List<FileItem> checkedFiles = new List<FileItem>();
            if (treeWorkset.ItemsSource != null)
            {
                foreach (FolderItem root in treeWorkset.ItemsSource)
                {
                    addCheckedFiles(root, checkedFiles);
                }
            }
            await runJob(ct => Methods.loadWorksetSheets(checkedFiles, ct));
        }

        private static void addCheckedFiles(FolderItem folder, List<FileItem> checkedFiles)
        {
            // The walk goes depth first, so the files come in the order the tree lists them.
            foreach (Item item in folder.Items)
            {
                if (item is FolderItem)
                {
                    addCheckedFiles((FolderItem)item, checkedFiles);
                }
                else if (item is FileItem && ((FileItem)item).ischecked)
                {
                    checkedFiles.Add((FileItem)item);
                }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only signals the token; a job that does not check it runs to the end.
            if (cts != null)
            {
                cts.Cancel();
            }
        }
    }
}
