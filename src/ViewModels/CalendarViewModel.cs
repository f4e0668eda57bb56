using System.Collections.ObjectModel;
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
        public string Header => Date.ToString("ddd dd");
    }

    public partial class CalendarViewModel : ViewModelBase, IPstTreeView
    {
        private static readonly string[] Palette = { "Blue", "Green", "Orange", "Purple", "Teal", "Red" };
        private readonly IPSTDataService _pstDataService;
        private List<CalendarEvent> _events = new();

        public CalendarViewModel(IPSTDataService pstDataService)
        {
            _pstDataService = pstDataService;
            Nodes.CollectionChanged += (s, e) => { if (Nodes.Count == 0) { _events.Clear(); Refresh(); } };
            Refresh();
        }

        public ObservableCollection<TreeNode> Nodes { get; } = new();
        [ObservableProperty] private TreeNode selectedNode;
        [ObservableProperty] private DateTime selectedDate = DateTime.Today;
        /// <summary>0 = day view, 1 = week view.</summary>
        [ObservableProperty] private int viewIndex;
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(DayHeight))] private List<DayTimeSlot> timeSlots;
        [ObservableProperty] private List<WeekDay> weekDays;
        [ObservableProperty] private string title;
        public double DayHeight => (TimeSlots?.Count ?? 0) * 120;

        partial void OnSelectedDateChanged(DateTime value) => Refresh();
        partial void OnViewIndexChanged(int value) => Refresh();
        partial void OnSelectedNodeChanged(TreeNode value) => _ = UpdateCalendar();

        public async Task PopulateTree(string pstFilePath)
        {
            var root = new TreeNode(Path.GetFileNameWithoutExtension(pstFilePath), pstFilePath, "", 0, "PersonMailRegular", false, false, "") { IsExpanded = true };
            foreach (var f in await _pstDataService.GetCalendarFoldersAsync(pstFilePath))
                root.Nodes.Add(new TreeNode(f.DisplayName, pstFilePath, f.EntryIdString, f.ContentCount, "CalendarRegular", false, true, "Calendar"));
            Nodes.Add(root);
        }

        /// <summary>Reads the appointments of the selected calendar (or of all calendars) and shows the day/week that has the first of them.</summary>
        public async Task UpdateCalendar()
        {
            var all = Nodes.SelectMany(n => n.Nodes).ToList();
            var folders = SelectedNode?.IsFolder == true ? new List<TreeNode> { SelectedNode } : SelectedNode != null ? SelectedNode.Nodes.ToList() : all;
            _events = await Task.Run(() => folders.SelectMany(f => Read(f, Palette[Math.Max(0, all.IndexOf(f)) % Palette.Length])).OrderBy(e => e.Start).ToList());
            var first = _events.FirstOrDefault(e => e.Start.Date >= DateTime.Today) ?? _events.FirstOrDefault();
            if (first != null && !_events.Any(e => Week(e.Start.Date) == Week(SelectedDate))) SelectedDate = first.Start.Date;
            else Refresh();
        }

        private static IEnumerable<CalendarEvent> Read(TreeNode folder, string color) =>
            PSTHelper.ReadItems(folder.File, folder.EntryIdString).OfType<MapiCalendar>().Select(c => new CalendarEvent
            {
                Title = string.IsNullOrEmpty(c.Subject) ? "(no subject)" : c.Subject, Location = c.Location, Body = c.Body,
                Start = c.StartDate.ToLocalTime(), End = c.EndDate.ToLocalTime(), BackgroundColor = color
            });

        private static DateTime Week(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

        private void Refresh()
        {
            var day = SelectedDate.Date;
            bool On(CalendarEvent e, DateTime d) => e.IsAllDay ? e.Start.Date <= d && e.End > d : e.Start.Date == d;
            var first = _events.Where(e => !e.IsAllDay && On(e, day)).Select(e => e.Start.Hour).DefaultIfEmpty(8).Min();
            var slots = Enumerable.Range(Math.Min(8, first), 24 - Math.Min(8, first)).Select(h => new DayTimeSlot
            {
                Label = day.AddHours(h).ToString("t"),
                CalendarEvents = _events.Where(e => !e.IsAllDay && On(e, day) && e.Start.Hour == h).ToList()
            }).ToList();
            var allDay = _events.Where(e => e.IsAllDay && On(e, day)).ToList();
            if (allDay.Count > 0) slots.Insert(0, new DayTimeSlot { Label = "All day", CalendarEvents = allDay });
            TimeSlots = slots;
            var monday = Week(day);
            WeekDays = Enumerable.Range(0, 7).Select(i => monday.AddDays(i)).Select(d => new WeekDay(d,
                _events.Where(e => e.IsAllDay && On(e, d)).ToList(), _events.Where(e => !e.IsAllDay && On(e, d)).ToList())).ToList();
            Title = ViewIndex == 1 ? $"{monday:D} - {monday.AddDays(6):D}" : day.ToString("D");
        }

        [RelayCommand] private void Previous() => SelectedDate = SelectedDate.AddDays(ViewIndex == 1 ? -7 : -1);
        [RelayCommand] private void Next() => SelectedDate = SelectedDate.AddDays(ViewIndex == 1 ? 7 : 1);
        [RelayCommand] private void Today() => SelectedDate = DateTime.Today;
    }
}
