using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DravoVo.Utils;
#if OTHER_VERSION // the attachment count's namespaces (below)
using Artefact.Utils;
using Microsoft.Exchange.WebServices.Data;
using Remago.SOLRITRA.Connectors.Entities;
#endif
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for CalendarControl.xaml
    /// </summary>
    public partial class CalendarControl : UserControl
    {
        /// <summary>
        /// Found once through reflection because OnPreviewTouchDown is protected and cannot be
        /// called from outside the element.
        /// </summary>
#if OTHER_VERSION // another version's free-area start through hand-gesture monitoring (ManipMonitorParameters, AngeloHandHelper, MyMouse, MyControl exist nowhere); ConnectToFreeAreaClick joins the built join (README)
        private static readonly MethodInfo OnPreviewTouchDownMethod =
            typeof(UIElement).GetMethod("OnPreviewTouchDown", BindingFlags.Instance | BindingFlags.NonPublic);

        private async Task ConnectToFreeAreaAsync(FrameworkElement element)
        {
            var param = new ManipMonitorParameters();
            param.AngeloHandOnFingerStateChanged = (type, side, gestureData, average, point) =>
            {
                // A pointer-down over the given element is replayed as a touch-down through the
                // non-public UIElement.OnPreviewTouchDown, which the static reflection above finds
                // once.
                if (type == ManipMonitorGestureResponseType.PointerDown && element.IsMouseOver)
                    OnPreviewTouchDownMethod.Invoke(element, new object[] { new TouchEventArgs(MyMouse.TouchDevice, 0) });
                if (type == ManipMonitorGestureResponseType.PointerMove && MyControl.IsMouseOver)
                    MyControl.OnPreviewTouchMove(new TouchEventArgs(MyMouse.TouchDevice, 0));
            };
            // Uses CancellationToken.None, so monitoring cannot be cancelled from here.
            await AngeloHandHelper.StartMonitoringAsync(param, CancellationToken.None);
        }
#endif

        // 左右スワイプによるカレンダー切り替え操作
        private void CalendarList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // スケジュール一覧の切り替わりの際に添付ファイル数を更新する
            UpdateAttachmentIndicator(500);
            if (CalendarList.SelectedIndex < 0) return;

            // 選択中のスケジュールの位置まで横スクロールさせる
            var scrollLength = CalendarList.SelectedIndex * 400; // 400はスケジュール一覧の横サイズ
            var scrollViewer = CalendarList.FindRecursiveChild<ScrollViewerEx>();
            if (scrollViewer is null) return;
            scrollViewer.ScrollHorizontalTo(scrollLength, 0.5, Artefact.Animation.AnimationTransitions.SineEaseOut);
        }

#if OTHER_VERSION // another version of the attachment count (UpdateAttachmentIndicator, CalendarControl.AttachmentIndicator, is built over the meeting server's document count, CalendarControl.DocumentCount.cs), over EWS: ExchangeServer, EWSUtil, ExItem, PlannedMeeting.ItemId and Meeting.EWSId exist nowhere (README)
        // 指定秒後にスケジュールごとの添付ファイル数を取得して各Borderに表示させる
        private async void RefreshAttachmentsCountForSelectedItem(int delay = 0)
        {
            // Meetings are queried one after another, each awaited in turn. A refresh started by a
            // later selection change can overlap this one.
            await Task.Delay(delay);

            // スケジュール一覧より添付ファイル数が存在するスケジュールの件数を算出しておく
            foreach (var plannedMeeting in CalendarList.ItemsSource as IList<PlannedMeeting>)
            {
                // 予定がない時間は表示しない
                if (plannedMeeting.Scheduled == null ||
                    plannedMeeting.Scheduled.IsFreeTime)
                    continue;

                // バッジの件数は予定がすでに終わっているスケジュールは表示しない
                if (plannedMeeting.Scheduled.End <= DateTimeOffset.Now)
                    continue;

                // 項目の名称
                var containersindex = GetContainerFromIndex(CalendarList.Items.IndexOf(plannedMeeting));
                // Items whose template has no element named BorderItem get no badge.
                var itemBorder = (FrameworkElement)containersindex?.FindName("BorderItem");
                if (itemBorder == null)
                    continue;

                // One EWS bind per upcoming meeting. Any failure counts as zero attachments, which
                // gives the plain badge style.
                var count = await GetMeetingAttachmentsCountAsync(plannedMeeting);
                if (count > 0)
                {
                    // Tag holds the count shown in the badge. An empty string clears it.
                    itemBorder.Tag = count;
                    // 横スクロール要素全体で追従する赤丸背景
                    itemBorder.Style = (Style)App.Current.TryFindResource("TintBorderRed");
                }
                else
                {
                    itemBorder.Tag = "";
                    itemBorder.Style = (Style)App.Current.TryFindResource("TintBorder");
                }
            }
        }

        private async Task<int> GetMeetingAttachmentsCountAsync(PlannedMeeting meeting, CancellationToken cancel = default)
        {
            // Free-time slots and meetings without a start or end are never looked up and count as
            // 0.
            if (meeting is null || meeting.Scheduled.StartTime is null || meeting.Scheduled.EndTime is null)
                return 0;

            // 1.カレンダーID取得
            var calendarId = ApplicationManager.Default.CurrentMeeting.EWSId;

            // 5.EWSから添付ファイルを取得
            var service = ExchangeServer.CreateService(calendarId);
            try
            {
                // itemIdを作成
                var itemId = new ItemId(meeting.ItemId);
                var item = await EWSUtil.BindAsyncWithLog<ExItem>(service, itemId);
                // Counts attachment entries only when the item reports HasAttachments. A null item
                // gives 0.
                return item?.HasAttachments == true ? item.Attachments.Count : 0;
            }
            catch (Exception ex)
            {
                // 予定を取得するのに失敗
                return 0;
            }
        }
#endif

        #region Option
        // スケジュールとスケジュールの空白をリストにまとめたものを返却する
        private IList<PlannedMeeting> FilterCalendarList(IList<PlannedMeeting> list, bool addFreeTime = true)
        {
            // Upper bound of the upcoming-meetings filter: 23:59:59 today, in the current local
            // offset. A meeting starting exactly at that second is still included.
            var midnight = new DateTimeOffset(DateTimeOffset.Now.Date.Year, DateTimeOffset.Now.Date.Month,
                DateTimeOffset.Now.Date.Day, 23, 59, 59, DateTimeOffset.Now.Offset);
            IList<PlannedMeeting> filteredList = new List<PlannedMeeting>();
            if (ApplicationManager.Default.ShowPastMeetings)
            {
                // Past meetings are kept, so every item is only sorted by start. This branch has
                // no null check on the list.
                filteredList = list.ToList().OrderBy(x => x.Scheduled.Start).ToList();
            }
            else
            {
                // Meetings that started up to 15 minutes ago stay listed. With the clock at 10:10,
                // a 09:55 start is kept and a 09:54 start is dropped. A null list gives null here,
                // which falls through to the "no meetings" branch.
                filteredList = list?.Where(x =>
                    x.Scheduled.Start >= DateTime.Now.AddMinutes(-15) && x.Scheduled.Start <= midnight)
                    .OrderBy(x => x.Scheduled.Start).ToList();
            }

            IList<PlannedMeeting> returnList = new List<PlannedMeeting>();
            // 予定が該当日に存在する場合
            if (filteredList != null && filteredList.Count() > 0)
            {
                // 5分以下の空き時間は含めない
                var freeTimeHasValueIf = TimeSpan.FromMinutes(5);

                // 1件目より前
                if (addFreeTime && filteredList[0].Scheduled.Start - DateTimeOffset.Now > freeTimeHasValueIf)
                {
                    returnList.Add(new PlannedMeeting()
                    {
                        Scheduled = new MeetingScheduled()
                        {
                            Start = DateTimeOffset.Now,
                            End = filteredList[0].Scheduled.Start,
                            IsFreeTime = true
                        }
                    });
                }

                // 最後から2番目まで
                for (int i = 0; i < filteredList.Count() - 1; i++)
                {
                    returnList.Add(filteredList[i]);
                    if (addFreeTime)
                    {
                        // 終了時刻があり、次の予定までの空き時間が一定以上の場合
                        if (filteredList[i].Scheduled.End != null)
                        {
                            // A gap of exactly 5 minutes gets a free slot here. The slot before
                            // the first meeting needs strictly more than 5 minutes. For example,
                            // 10:00–10:30 followed by 10:35 yields a free slot from 10:30 to
                            // 10:35.
                            if (filteredList[i + 1].Scheduled.Start - filteredList[i].Scheduled.End.Value >=
                                freeTimeHasValueIf)
                            {
                                returnList.Add(new PlannedMeeting()
                                {
                                    Scheduled = new MeetingScheduled()
                                    {
                                        Start = filteredList[i].Scheduled.End.Value,
                                        End = filteredList[i + 1].Scheduled.Start,
                                        IsFreeTime = true
                                    }
                                });
                            }
                        }
                    }
                }

                // 最後
                var last = filteredList.Last();
                returnList.Add(last);
                if (addFreeTime)
                {
                    // 最後の予定が当日中に終わる場合、当日の終わりまでを空き時間として取扱う
                    if (last.Scheduled.End != null)
                    {
                        // The cutoff is the next local midnight, so a meeting ending at 23:59:59
                        // still gets a trailing free slot. One ending at or after midnight gets
                        // none.
                        if (last.Scheduled.End.Value < DateTimeOffset.Now.AddDays(1).Date)
                        {
                            returnList.Add(new PlannedMeeting()
                            {
                                Scheduled = new MeetingScheduled()
                                {
                                    Start = last.Scheduled.End.Value,
                                    End = DateTimeOffset.Now.AddDays(1).Date.Subtract(TimeSpan.FromSeconds(1)), // ローカル日付の終わり
                                    IsFreeTime = true
                                }
                            });
                        }
                    }
                }
            }
            else if (addFreeTime)
            {
                // 当日に予定がない場合、当日23時59分59秒までを空きにしている
                returnList.Add(new PlannedMeeting()
                {
                    Scheduled = new MeetingScheduled()
                    {
                        Start = DateTimeOffset.Now,
                        End = DateTimeOffset.Now.AddDays(1).Date.Subtract(TimeSpan.FromSeconds(1)), // ローカル日付の終わり
                        IsFreeTime = true
                    }
                });
            }

            return returnList;
        }

        /// <summary>
        /// ホワイトボードシェアボタンにデータを設定する
        /// </summary>
        private void SetWhiteboardButtonData(object data)
        {
            var button = GetWhiteboardButton();
            var element = button is null
                ? null
                : button.FindRecursiveChildByName<FrameworkElement>("MainCnt");
            // A missing button or missing MainCnt element is ignored without error.
            if (element is null) return;

            element.DataContext = data;
        }

        /// <summary>
        /// ホワイトボードシェアボタンを取得する
        /// </summary>
        private FrameworkElement GetWhiteboardButton()
        {
            // The share button is found by its command, matched without regard to case. With no
            // such item (or no tiles yet: the launcher sets them after the control starts), the
            // method returns null and nothing is set.
            var item = ItemsSource?.FirstOrDefault(i => string.IsNullOrEmpty(i.Command) == false && i.Command.ToLowerInvariant() == "whiteboardsendscreen");
            if (item is null)
                return null;

            var container = GetContainerFromLauncherItem(item);
            return container;
        }

        // 予定情報からBorderを取得する
        private FrameworkElement GetContainerFromPlannedMeeting(PlannedMeeting plannedMeeting)
        {
            var index = (CalendarList.ItemsSource as IList<PlannedMeeting>).IndexOf(plannedMeeting);
            var layoutManager = GetContainerFromIndex(index);

            return layoutManager;
        }

        // 引数に指定されたインデックスからBorderを取得
        private FrameworkElement GetContainerFromIndex(int index)
        {
            // Containers for items outside the virtualized viewport may not exist yet. This forces
            // generation and asks again, and can still return null.
            FrameworkElement container = CalendarList.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
            if (container is null)
            {
                CalendarList.ForceItemGeneration(index);
                container = CalendarList.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
            }

            return container;
        }

        private FrameworkElement GetContainerFromLauncherItem(LauncherItem launcherItem)
        {
            FrameworkElement container = ButtonsList.ItemContainerGenerator.ContainerFromItem(launcherItem) as FrameworkElement;
            if (container is null)
            {
                // ForceItemGeneration works by index, so the item's index is looked up first. The
                // container is then fetched again by item.
                var index = ButtonsList.Items.IndexOf(launcherItem);
                ButtonsList.ForceItemGeneration(index);
                container = ButtonsList.ItemContainerGenerator.ContainerFromItem(launcherItem) as FrameworkElement;
            }

            return container;
        }
        #endregion
    }
}
