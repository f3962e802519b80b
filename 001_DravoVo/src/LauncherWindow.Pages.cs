/*
 * Lays out the launcher's paged grid of tiles and moves between pages by list selection or by
 * touch swipe. DrawItems first calls ResetRowSize, which sets the ItemsInPage value that
 * ResetMaxPage needs. It then matches PagesContainer's children to pages 0 to MaxPage: with a
 * calendar, a tutorial page, then a calendar page, then item pages; without one, item pages only.
 * CurrentPage is a fractional page index shared by the swipe handlers, the selection handler and
 * CompleteManipulation, which eases it to a whole page. LauncherCellConverter turns a tile's
 * Position into the margin that places it in its cell.
 */
using Artefact.Animation;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace DravoVo
{
    public partial class LauncherWindow : BaseWindow
    {
        #region Constructors:
        #endregion
        #region Destructors:
        #endregion

        #region Methods:
        /// <summary>
        /// Reuses the element already at each index when its type still fits that index, and builds
        /// a new one otherwise. It then gives every page except the tutorial page the LauncherItems
        /// whose Position falls in that page's range.
        /// </summary>
        void DrawItems()
        {
            bool hasCalendar = ApplicationManager.Default.HasCalendar;

            ResetRowSize();
            ResetMaxPage();

            // Positions are counted from startPage. With a calendar, page 1 holds positions 0 to
            // ItemsInPage - 1 and page 0 holds none.
            int startPage = hasCalendar ? 1 : 0;

            // Walks backwards so that RemoveAt does not shift indices still to be visited. Pages
            // past MaxPage are dropped.
            for (int i = PagesContainer.Children.Count - 1; i >= 0; i--)
            {
                if (i > MaxPage)
                {
                    PagesContainer.Children.RemoveAt(i);
                }
            }

            for (int i = 0; i <= MaxPage; i++)
            {
                FrameworkElement frameworkElement = null;

                if (i < PagesContainer.Children.Count)
                {
                    frameworkElement = PagesContainer.Children[i] as FrameworkElement;

                    if (frameworkElement == null)
                    {
                        PagesContainer.Children.RemoveAt(i);
                    }
                }

                // With a calendar, page 0 must be a TutorialControl. Page startPage must be a
                // CalendarControl with a calendar, or an ItemsControl without one. A
                // CalendarControl on any later page is replaced. An element that fails these
                // checks is unloaded, and a new one is built below.
                if (hasCalendar && i == 0 && frameworkElement != null && !(frameworkElement is TutorialControl))
                {
                    frameworkElement.Unload();
                    frameworkElement = null;
                }
                else if (i == startPage && frameworkElement != null)
                {
                    if (hasCalendar ? !(frameworkElement is CalendarControl) : !(frameworkElement is ItemsControl))
                    {
                        frameworkElement.Unload();
                        frameworkElement = null;
                    }
                }
                else if (i > startPage && frameworkElement is CalendarControl)
                {
                    frameworkElement.Unload();
                    frameworkElement = null;
                }

                if (frameworkElement == null)
                {
                    if (i == 0 && hasCalendar)
                    {
                        TutorialControl tutorial = new TutorialControl();
                        frameworkElement = tutorial;
                    }
                    else if (hasCalendar && i == startPage)
                    {
                        CalendarControl calendarControl = new CalendarControl
                        {
                            Width = PagesContainer.ActualWidth
                        };
                        frameworkElement = calendarControl;
                    }
                    else
                    {
                        ItemsControl itemsControl = new ItemsControl
                        {
                            Style = TryFindResource("ItemsPage") as Style
                        };
                        frameworkElement = itemsControl;
                    }

                    // Inserting at i keeps each page's index in PagesContainer equal to its page
                    // number.
                    PagesContainer.Children.Insert(i, frameworkElement);
                }

                // i is compared with the double CurrentPage, so only an exact whole page is raised
                // and made Visible. At a fractional value such as 1.25, this method leaves every
                // page Hidden.
                if (i == CurrentPage)
                {
                    Panel.SetZIndex(frameworkElement, currentZIndex);
                }

                frameworkElement.Visibility = i == CurrentPage ? Visibility.Visible : Visibility.Hidden;

                // The tutorial page, index 0 with a calendar, takes no items.
                if (i < startPage)
                {
                    continue;
                }

                // Example: with 9 items a page and a calendar, page 3 takes positions 18 to 26.
                int positionMin = (i - startPage) * ItemsInPage;
                int positionMax = positionMin + (ItemsInPage - 1);

                List<LauncherItem> items = LauncherManager.Default.Items
                    .Where(item => item.Position >= positionMin && item.Position <= positionMax)
                    .OrderBy(item => item.Position)
                    .ToList();

                ObservableCollection<LauncherItem> observableCollection = null;
                ItemsControl pane = frameworkElement as ItemsControl;

                if (pane != null)
                {
                    // An existing ItemsSource collection is kept and updated in place, not
                    // replaced.
                    observableCollection = pane.ItemsSource as ObservableCollection<LauncherItem>;

                    if (observableCollection == null)
                    {
                        observableCollection = new ObservableCollection<LauncherItem>();
                        pane.ItemsSource = observableCollection;
                    }
                }
                else
                {
                    CalendarControl calendarControl2 = frameworkElement as CalendarControl;

                    if (calendarControl2 != null)
                    {
                        // The calendar page gets a new collection on every draw and shows at most
                        // five tiles. The applications and tutorial shortcuts are added when
                        // missing, trimming first so the total stays at five.
                        observableCollection = new ObservableCollection<LauncherItem>();
                        calendarControl2.ItemsSource = observableCollection;

                        if (items.Count > 5)
                        {
                            items = items.Take(5).ToList();
                        }

                        // The list is cut to four to make room. The new shortcut goes one past the
                        // highest kept position, or to positionMin when nothing is kept. Example:
                        // positions 0, 2 and 3 give it 4.
                        if (!items.Any(item => item.Key == appGuid))
                        {
                            if (items.Count > 4)
                            {
                                items = items.Take(4).ToList();
                            }

                            LauncherItem launcherItem = new LauncherItem(appGuid)
                            {
                                Background = "#FFFFFF",
                                Foreground = "#000000",
                                IconKey = "apps",
                                Name = LanguageDictionary.Default.GetValue("LauncherItemApplications"),
                                Command = "LauncherShowApplications",
                                Position = items.Select(item => item.Position).DefaultIfEmpty(positionMin - 1).Max() + 1
                            };

                            items.Add(launcherItem);
                        }

                        if (!items.Any(item => item.Key == screencastGuid))
                        {
                            // The cut keeps the applications shortcut added just before.
                            if (items.Count > 4)
                            {
                                items = items.Where(item => item.Key != appGuid).Take(3).Concat(items.Where(item => item.Key == appGuid)).ToList();
                            }

                            // Its position is one below the lowest in the list, so it sorts first.
                            // Example: positions 0, 2, 3 and 4 give -1. The list is never empty
                            // here, because it already holds the applications shortcut.
                            LauncherItem launcherItem = new LauncherItem(screencastGuid)
                            {
                                Background = "#FFFFFF",
                                Foreground = "#000000",
                                IconKey = "media",
                                Name = LanguageDictionary.Default.GetValue("LauncherItemTutorial"),
                                Command = "LauncherShowScreencasts",
                                Position = items.Select(item => item.Position).Min() - 1
                            };

                            items.Add(launcherItem);
                        }
                    }
                }


                // UpdateWithRange brings the page's collection in line with the chosen items.
                if (observableCollection != null)
                {
                    observableCollection.UpdateWithRange(items, null, UpdateRangeMode.All);
                }
            }
        }

        void PagesListBoxEx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A negative index, as when nothing is selected, is ignored.
            int num = Converter.ToInteger((sender as ListBoxEx).SelectedIndex, -1, null);
            if (num < 0)
            {
                return;
            }

            // For a jump of more than one page, CurrentPage is first set to the page beside the
            // target, so the 0.8 s ease only ever crosses one page. Example: going from page 0 to
            // page 3 sets CurrentPage to 2, then eases to 3.
            if (Math.Abs(CurrentPage - (double)num) > 1.0)
            {
                if ((double)num > CurrentPage)
                {
                    CurrentPage = (double)(num - 1);
                }
                else
                {
                    CurrentPage = (double)(num + 1);
                }
            }

            // Ends any running swipe before the ease starts, so the swipe no longer drives
            // CurrentPage.
            CompleteManipulation();
            ArtefactAnimator.AddEase(this, CurrentPageProperty, num, 0.8, AnimationTransitions.SineEaseOut);
        }

        void ResetRowSize()
        {
            // Each page has three rows. Example: a 1200 x 900 container with 4 items a row gives
            // RowWidth 300, ItemsInPage 12 and RowHeight 300.
            RowWidth = (int)((double)CenterContainer.ActualWidth / (double)ItemsInRow);
            ItemsInPage = ItemsInRow * 3;
            RowHeight = (int)((double)CenterContainer.ActualHeight / (double)((double)ItemsInPage / (double)ItemsInRow));
        }

        void ResetMaxPage()
        {
            // Max() on an empty sequence of int? returns null: with no items there is one page.
            int? value = LauncherManager.Default.Items.Select(i => (int?)i.Position).Max();

            // Needs ItemsInPage from ResetRowSize. Example: highest position 20 with 9 items a
            // page gives floor(20 / 9) = 2. With a calendar, one more page is added for the
            // tutorial, making 3.
            MaxPage = (int)Math.Floor((double)(value ?? 0) / (double)ItemsInPage);

            if (ApplicationManager.Default.HasCalendar)
            {
                MaxPage += 1;
            }

            // Clamps CurrentPage into 0 to MaxPage, so a shrinking item list never leaves it past
            // the last page.
            CurrentPage = Math.Max(Math.Min(CurrentPage, (double)MaxPage), 0.0);
        }

        void RegisterPagesManipulations()
        {
            // Runs the removal stored by the previous call first, so calling this again does not
            // attach every handler twice.
            Action previousRemoveMenuManipulations = this.removeMenuManipulations;

            if (previousRemoveMenuManipulations != null)
            {
                previousRemoveMenuManipulations();
            }

            // These values are captured by the handlers below and set again when each gesture
            // starts: the page it starts on and the width of one page.
            double startPosition = 0;
            double maxTranslateX = 0;
            bool canMove = false;

            EventHandler<ManipulationStartingEventArgs> manipulationStarting = delegate (object sender, ManipulationStartingEventArgs e)
            {
                // Records the page the gesture starts from and the width of one page.
                startPosition = CurrentPage;
                maxTranslateX = CenterContainer.ActualWidth;
                // With a single page there is nothing to swipe to.
                canMove = MaxPage > 0 && maxTranslateX > 0;
            };

            EventHandler<ManipulationDeltaEventArgs> manipulationDelta = delegate (object sender, ManipulationDeltaEventArgs e)
            {
                // A swipe moves at most one page from where it started.
                if (!canMove || Math.Abs(e.CumulativeManipulation.Translation.X) > maxTranslateX)
                {
                    return;
                }

                // Dragging left (negative X) goes on to the next page. Example: -300 px on a
                // 1200 px container from page 1 gives 1.25.
                CurrentPage = startPosition - e.CumulativeManipulation.Translation.X / maxTranslateX;
            };

            // Lifting the finger snaps the fractional page to the nearest whole one.
            EventHandler<ManipulationCompletedEventArgs> manipulationCompleted = delegate (object sender, ManipulationCompletedEventArgs e)
            {
                CompleteManipulation();
            };

            CenterContainer.ManipulationStarting += manipulationStarting;
            CenterContainer.ManipulationCompleted += manipulationCompleted;
            CenterContainer.ManipulationDelta += manipulationDelta;

            // WPF raises the manipulation events above only while IsManipulationEnabled is true.
            CenterContainer.IsManipulationEnabled = true;
            CenterContainer.Focus();

            Stylus.SetIsTapFeedbackEnabled(CenterContainer, true);
            Gesture.SetIsTapEnabled(CenterContainer, true);
            Gesture.AddTapHandler(CenterContainer, Tap);
            Stylus.SetIsPressAndHoldEnabled(CenterContainer, true);
            // A hold lasts longer than a tap may (600 ms), so a held tile is never also tapped.
            Gesture.SetHoldTime(CenterContainer, TimeSpan.FromSeconds(1));
            Gesture.SetIsHoldEnabled(CenterContainer, true);
            Gesture.AddHoldHandler(CenterContainer, Hold);

            // Detaches the tap, hold and manipulation handlers. The enabling flags set above are
            // left as they are.
            Action removeMenuManipulations = delegate ()
            {
                Gesture.RemoveTapHandler(CenterContainer, Tap);
                Gesture.RemoveHoldHandler(CenterContainer, Hold);
                CenterContainer.ManipulationStarting -= manipulationStarting;
                CenterContainer.ManipulationCompleted -= manipulationCompleted;
                CenterContainer.ManipulationDelta -= manipulationDelta;
            };

            // Stored so that the next registration can detach these handlers.
            this.removeMenuManipulations = removeMenuManipulations;
        }

        void CompleteManipulation()
        {
            try
            {
                // Ending an active manipulation stops further delta events from moving CurrentPage
                // during the snap.
                if (Manipulation.IsManipulationActive(CenterContainer))
                {
                    Manipulation.CompleteManipulation(this.CenterContainer);
                }

                // Eases over 0.2 s to the nearest whole page. Math.Round rounds halves to even, so
                // 1.25 goes to 1, 1.5 to 2 and 2.5 to 2. Any exception thrown here is swallowed.
                ArtefactAnimator.AddEase(this, CurrentPageProperty, Math.Round(CurrentPage, 0), 0.2, AnimationTransitions.SineEaseOut, 0.0);
            }
            catch
            {
            }
        }
        #endregion
    }

    /// <summary>
    /// The margin that stands a tile in the cell its Position names on its page, the slot
    /// GetReleasePositionFromRect measures. Values: Position, ItemsInPage, ItemsInRow, RowWidth,
    /// RowHeight. Example: Position 14 with 9 a page and 3 a row is cell 5, at (2 * RowWidth, RowHeight).
    /// </summary>
    public class LauncherCellConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The cell index within its page. Example: Position 22 with 9 items a page is cell 4.
            int cell = Converter.ToInteger(values[0]) % Converter.ToInteger(values[1], 1);
            int itemsInRow = Converter.ToInteger(values[2], 1);
            // Column is cell % itemsInRow times RowWidth, and row is cell / itemsInRow times
            // RowHeight. Example: cell 4 with 3 items a row gives (RowWidth, RowHeight).
            return new Thickness(cell % itemsInRow * Converter.ToInteger(values[3]), cell / itemsInRow * Converter.ToInteger(values[4]), 0, 0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Only conversion from values to a margin is supported.
            throw new NotSupportedException();
        }
    }
}
