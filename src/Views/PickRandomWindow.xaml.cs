/*
 * Draws a random set of students from the list it is given and shows each one's name and photo.
 * The number to draw comes from `TxtCount`, is clamped to the class size, and the result is bound
 * to `ItemsPicked`. `UpdateResultsVisibility` switches between the hint text and the result list.
 * Pressing Enter in the count box runs the same draw as the button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using IxroVex.Models;

namespace IxroVex.Views
{
    public partial class PickRandomWindow : Window
    {
        private readonly List<RandomPickStudent> _students;
        private readonly Random _rand = new Random();

        public PickRandomWindow(List<RandomPickStudent> students)
        {
            InitializeComponent();
            // A null list is treated as empty, which disables the button when the window loads.
            _students = students ?? new List<RandomPickStudent>();
            Loaded += PickRandomWindow_Loaded;
        }

        private void PickRandomWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_students.Count == 0)
            {
                TxtEmpty.Text = "本班暂无学生，无法点名。";
                BtnPick.IsEnabled = false;
            }
            else
            {
                TxtEmpty.Text = string.Format("设置人数后点击「随机抽取」（本班共 {0} 人）", _students.Count);
            }
            // `ItemsSource` is still null at this point, so the hint text is what shows.
            UpdateResultsVisibility();
        }

        private void TxtCount_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                BtnPick_Click(BtnPick, new RoutedEventArgs());
        }

        private void BtnPick_Click(object sender, RoutedEventArgs e)
        {
            if (_students.Count == 0)
                return;

            // Empty or non-numeric input falls back to 1.
            if (!int.TryParse(TxtCount.Text?.Trim(), out int count))
                count = 1;
            // With 30 students, 50 becomes 30, while 0 or -3 become 1.
            count = Math.Max(1, Math.Min(count, _students.Count));

            // Sorting by a fresh random key shuffles the list, so each student appears at most
            // once. Photos are loaded again on every draw.
            List<PickVm> picked = _students
                .OrderBy(_ => _rand.Next())
                .Take(count)
                .Select(s => new PickVm { Name = s.Name ?? "", Photo = LoadPhoto(s.PhotoUrl) })
                .ToList();

            ItemsPicked.ItemsSource = picked;
            UpdateResultsVisibility();
        }

        private void UpdateResultsVisibility()
        {
            var source = ItemsPicked.ItemsSource;
            bool hasResults = source != null && source.Cast<object>().Any();
            TxtEmpty.Visibility = hasResults ? Visibility.Collapsed : Visibility.Visible;
            ScrollResults.Visibility = hasResults ? Visibility.Visible : Visibility.Collapsed;
        }

        private static BitmapImage LoadPhoto(string url)
        {
            try
            {
                string u = (url ?? "").Trim();
                // Only URLs beginning with "http" (which covers https) are loaded. Anything else
                // gets no photo, and the name still shows.
                if (u == "" || !u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    return null;

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(u, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // Not frozen: an http bitmap still downloading cannot be, and it is used on the UI
                // thread only.
                bmp.EndInit();
                return bmp;
            }
            catch
            {
                // A malformed URL or any other failure here gives a missing photo instead of
                // stopping the whole draw.
                return null;
            }
        }

        private sealed class PickVm
        {
            public string Name { get; set; }
            public BitmapImage Photo { get; set; }
        }
    }
}
