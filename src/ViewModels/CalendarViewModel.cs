/*
 * Drives the calendar view: builds a tree of calendar folders for each PST, reads the appointments
 * of the selected folder or PST into a cached list sorted by start, and builds the day's hourly
 * slots and the Monday-based week columns from that list. Changing the date or the view index only
 * re-slices the cache through Refresh; changing the selected node rereads the PST on a worker
 * thread. After a reread the date jumps to the first upcoming appointment, unless the shown week
 * already has one.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeRen.Helpers;
using GarbeRen.Models;
using GarbeRen.Services;

namespace GarbeRen.ViewModels
{
    /// <summary>One day column of the week view: all-day events and timed appointments.</summary>
    public record WeekDay(DateTime Date, List<CalendarEvent> Events, List<CalendarEvent> Appointments)
    {
        public string Header
        {
            get => Date.ToString("ddd dd");
        }
    }

    public partial class CalendarViewModel : ViewModelBase, IPstTreeView
    {
        #region Properties

        private static readonly string[] Palette = { "Blue", "Green", "Orange", "Purple", "Teal", "Red" };
        private readonly IPSTDataService _pstDataService;
        /// <summary>
        /// The appointments last read, sorted by start; Refresh only filters this list.
        /// </summary>
        private List<CalendarEvent> _events = new();

        public ObservableCollection<TreeNode> Nodes { get; } = new();

        [ObservableProperty]
        private TreeNode selectedNode;

        [ObservableProperty]
        private DateTime selectedDate = DateTime.Today;

        /// <summary>0 = day view, 1 = week view.</summary>
        [ObservableProperty]
        private int viewIndex;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DayHeight))]
        private List<DayTimeSlot> timeSlots;

        [ObservableProperty]
        private List<WeekDay> weekDays;

        [ObservableProperty]
        private string title;

        public double DayHeight
        {
            // Each slot is 120 units tall, so 16 slots (8 to 23) give 1920.
            get => (TimeSlots?.Count ?? 0) * 120;
        }

        #endregion

        #region Constructor

        public CalendarViewModel(IPSTDataService pstDataService)
        {
            _pstDataService = pstDataService;
            Nodes.CollectionChanged += Nodes_CollectionChanged;
            // Refreshing at construction fills the empty slots and the current week, so the view
            // has content before any PST is loaded.
            Refresh();
        }

        #endregion

        #region Commands

        [RelayCommand]
        private void Previous()
        {
            // The week view steps by a week, the day view by a day.
            SelectedDate = SelectedDate.AddDays(ViewIndex == 1 ? -7 : -1);
        }

        [RelayCommand]
        private void Next()
        {
            SelectedDate = SelectedDate.AddDays(ViewIndex == 1 ? 7 : 1);
        }

        [RelayCommand]
        private void Today()
        {
            SelectedDate = DateTime.Today;
        }

        #endregion

        #region Methods

        // The last PST was removed: no appointments are left to show.
        private void Nodes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only an empty tree clears the cache; removing one of several PSTs keeps its
            // appointments until the next reread.
            if (Nodes.Count == 0)
            {
                _events.Clear();
                Refresh();
            }
        }

        partial void OnSelectedDateChanged(DateTime value)
        {
            Refresh();
        }

        partial void OnViewIndexChanged(int value)
        {
            Refresh();
        }

        partial void OnSelectedNodeChanged(TreeNode value)
        {
            // Started without awaiting, as a property-change hook cannot be async; the reread
            // finishes later.
            _ = UpdateCalendar();
        }

        public async Task PopulateTree(string pstFilePath)
        {
            var folders = await _pstDataService.GetCalendarFoldersAsync(pstFilePath);
            Nodes.Add(TreeNode.CreatePstTree(pstFilePath, folders, "CalendarRegular", "Calendar"));
        }

        /// <summary>Reads the appointments of the selected calendar (or of all calendars) and shows the day/week that has the first of them.</summary>
        public async Task UpdateCalendar()
        {
            var allFolders = new List<TreeNode>();
            foreach (var rootNode in Nodes)
            {
                allFolders.AddRange(rootNode.Nodes);
            }

            List<TreeNode> folders;
            // A folder node reads just that calendar, a PST root reads its calendars, and no
            // selection reads every calendar of every PST.
            if (SelectedNode?.IsFolder == true)
                folders = new List<TreeNode> { SelectedNode };
            else if (SelectedNode != null)
                folders = SelectedNode.Nodes.ToList();
            else
                folders = allFolders;

            // Reading opens the PST files, so it runs on a worker thread; the result replaces the
            // cache before anything is refreshed.
            _events = await Task.Run(() => ReadEvents(folders, allFolders));
            // The list is sorted, so this is the first appointment from today on, or the earliest
            // one if all are past.
            var first = _events.FirstOrDefault(e => e.Start.Date >= DateTime.Today) ?? _events.FirstOrDefault();
            // The jump target's week has an appointment and the shown week has none, so
            // SelectedDate really changes and its handler runs Refresh; only the else branch must
            // call it.
            if (first != null && !_events.Any(e => Week(e.Start.Date) == Week(SelectedDate)))
                SelectedDate = first.Start.Date;
            else
                Refresh();
        }

        // Each calendar keeps its colour by its place among all calendars.
        private static List<CalendarEvent> ReadEvents(List<TreeNode> folders, List<TreeNode> allFolders)
        {
            var events = new List<CalendarEvent>();
            foreach (var folder in folders)
            {
                // The index among all calendars keeps a calendar's colour the same whether read
                // alone or with the others, e.g. index 7 gets Palette[1], Green; Max turns a -1
                // into 0, since -1 % 6 is -1 in C# and would throw.
                string color = Palette[Math.Max(0, allFolders.IndexOf(folder)) % Palette.Length];
                events.AddRange(Read(folder, color));
            }
            // OrderBy is stable, so appointments with the same start keep their folder order.
            return events.OrderBy(e => e.Start).ToList();
        }

        private static List<CalendarEvent> Read(TreeNode folder, string color)
        {
            var events = new List<CalendarEvent>();
            foreach (var calendar in PSTHelper.ReadItems(folder.File, folder.EntryIdString).OfType<MapiCalendar>())
            {
                events.Add(new CalendarEvent
                {
                    Title = string.IsNullOrEmpty(calendar.Subject) ? "(no subject)" : calendar.Subject,
                    Location = calendar.Location,
                    Body = calendar.Body,
                    Start = calendar.StartDate.ToLocalTime(),
                    End = calendar.EndDate.ToLocalTime(),
                    BackgroundColor = color
                });
            }
            return events;
        }

        private static DateTime Week(DateTime date)
        {
            // DayOfWeek counts Sunday as 0, so (d + 6) % 7 is the days since Monday: Sunday goes
            // back 6 days, Wednesday 2.
            return date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
        }

        private static bool IsOnDay(CalendarEvent calendarEvent, DateTime day)
        {
            // An all-day event covers each day from its start date up to but not including its
            // end, so a 48-hour one shows on two days; a timed one shows only on its start date,
            // even if it runs past midnight.
            if (calendarEvent.IsAllDay)
                return calendarEvent.Start.Date <= day && calendarEvent.End > day;
            return calendarEvent.Start.Date == day;
        }

        // The all-day events (allDay) or the timed appointments of one day.
        private List<CalendarEvent> EventsOn(DateTime day, bool allDay)
        {
            var events = new List<CalendarEvent>();
            foreach (var calendarEvent in _events)
            {
                if (calendarEvent.IsAllDay == allDay && IsOnDay(calendarEvent, day))
                    events.Add(calendarEvent);
            }
            return events;
        }

        private void Refresh()
        {
            var day = SelectedDate.Date;

            // The day view starts at 8, or earlier when an appointment does.
            var appointments = EventsOn(day, false);
            // With appointments at 6:30 and 10:00, firstHour becomes 6 and the slots run from 6 to
            // 23, 18 in all.
            int firstHour = 8;
            foreach (var appointment in appointments)
            {
                firstHour = Math.Min(firstHour, appointment.Start.Hour);
            }
            var slots = new List<DayTimeSlot>();
            for (int hour = firstHour; hour < 24; hour++)
            {
                var slot = new DayTimeSlot { Label = day.AddHours(hour).ToString("t") };
                foreach (var appointment in appointments)
                {
                    if (appointment.Start.Hour == hour)
                        slot.CalendarEvents.Add(appointment);
                }
                slots.Add(slot);
            }
            var allDay = EventsOn(day, true);
            // All-day events get an extra first slot, which also adds 120 to DayHeight.
            if (allDay.Count > 0)
                slots.Insert(0, new DayTimeSlot { Label = "All day", CalendarEvents = allDay });
            TimeSlots = slots;

            // The week columns are built on every refresh, whichever view is shown, so switching
            // views needs no reread.
            var monday = Week(day);
            var weekDays = new List<WeekDay>();
            for (int i = 0; i < 7; i++)
            {
                var date = monday.AddDays(i);
                weekDays.Add(new WeekDay(date, EventsOn(date, true), EventsOn(date, false)));
            }
            WeekDays = weekDays;
            // The week view's title spans Monday to Sunday in long date format; the day view shows
            // only the day.
            Title = ViewIndex == 1 ? $"{monday:D} - {monday.AddDays(6):D}" : day.ToString("D");
        }

        #endregion
    }
}
