/*
 * Shows news items in a window, newest first, with buttons that switch between all items and
 * pinned ones. The constructor drops null entries and sorts them by GetNewsTime. Each filter
 * rebinds NewsList to a freshly sorted list and updates the count caption. Clicking an item opens
 * the link stored in its button's Tag through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalleVan
{
    public partial class NewsWindow : Window
    {
        /// <summary>
        /// Snapshot taken at construction; the filters read it and never change it.
        /// </summary>
        private readonly List<NewsItem> _items;

        public NewsWindow(IEnumerable<NewsItem> items)
        {
            InitializeComponent();

            // A null sequence gives an empty list instead of an exception.
            _items = (items ?? new List<NewsItem>())
                .Where(x => x != null)
                .OrderByDescending(GetNewsTime)
                .ToList();

            ShowLatest();
        }

        /// <summary>
        /// Returns CreatedAt when it parses, otherwise Date in two-digit day, month and four-digit
        /// year form separated by dots. When neither parses it returns MinValue, so undated items
        /// sink to the end of every descending sort.
        /// </summary>
        private static DateTimeOffset GetNewsTime(NewsItem item)
        {
            DateTimeOffset parsed;
            // AssumeUniversal treats a timestamp without an offset as UTC.
            if (item != null && !string.IsNullOrWhiteSpace(item.CreatedAt) &&
                DateTimeOffset.TryParse(item.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
            {
                return parsed;
            }

            DateTime legacy;
            if (item != null && !string.IsNullOrWhiteSpace(item.Date) &&
                DateTime.TryParseExact(item.Date, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out legacy))
            {
                // The parsed date has no kind set, so the local time zone's offset is applied.
                return new DateTimeOffset(legacy);
            }

            return DateTimeOffset.MinValue;
        }

        private void ShowLatest()
        {
            var items = _items.OrderByDescending(GetNewsTime).ToList();
            NewsList.ItemsSource = items;
            FilterInfoText.Text = "Новых публикаций: " + items.Count;
        }

        private void LatestFilter_Click(object sender, RoutedEventArgs e)
        {
            ShowLatest();
        }

        private void PinnedFilter_Click(object sender, RoutedEventArgs e)
        {
            var items = _items.Where(x => x.Pinned).OrderByDescending(GetNewsTime).ToList();
            NewsList.ItemsSource = items;
            FilterInfoText.Text = "Закреплённых: " + items.Count;
        }

        private void AllFilter_Click(object sender, RoutedEventArgs e)
        {
            var items = _items.OrderByDescending(GetNewsTime).ToList();
            NewsList.ItemsSource = items;
            FilterInfoText.Text = "Всего: " + items.Count;
        }

        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void NewsItem_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // A missing or blank Tag makes the click do nothing.
            var url = button == null ? null : button.Tag as string;
            if (string.IsNullOrWhiteSpace(url))
                return;

            // UseShellExecute hands the URL to the system's default handler; any failure to start
            // it is ignored and the window stays as it is.
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
