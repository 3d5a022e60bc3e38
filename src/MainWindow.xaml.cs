/*
 * Runs the main launcher window, which is bound to itself and stored in Interface.Window. It
 * exposes progress, current-file and news-image properties that raise PropertyChanged for the XAML
 * bindings. Once loaded it asks Network to load the news. The start button hands off to
 * Network.StartPatch, and settings goes to Game.StartInterface. Clicking a news dot moves the
 * IsSelected mark and feeds SelectedImage, which fades the news element out and back in around the
 * change. Closing is held back until the FormFadeOut storyboard has finished.
 */
using BasePatcher.Components;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BasePatcher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        public MainWindow()
        {
            InitializeComponent();

            // Лютый костыли
            DataContext = this;

            // Set in the constructor, so Interface.Window already refers to this window when
            // Loaded later runs Network.LoadNews.
            Interface.Window = this;

            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Network.LoadNews();
        }

        private double _CompleteProgress = 0;
        /// <summary>
        /// Setting it also sets CompleteProgressPercent to value / 100, so 45 becomes 0.45. The
        /// derived property raises its own notification before this one does.
        /// </summary>
        public double CompleteProgress
        {
            get
            {
                return _CompleteProgress;
            }
            set
            {
                // An equal value skips both the store and the notifications, so repeated identical
                // progress reports cause no binding updates.
                if (_CompleteProgress != value)
                {
                    _CompleteProgress = value;
                    CompleteProgressPercent = value / 100.0d;

                    OnPropertyChanged();
                }
            }
        }
        private double _CompleteProgressPercent;
        public double CompleteProgressPercent
        {
            get
            {
                return _CompleteProgressPercent;
            }
            set
            {
                if (_CompleteProgressPercent != value)
                {
                    _CompleteProgressPercent = value;

                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// An auto-property without change notification, so bindings see a new value only when they
        /// are refreshed for some other reason.
        /// </summary>
        public double CompleteMax { get; set; }

        private double _CurrentProgress = 0;
        /// <summary>
        /// Uses the same scheme as CompleteProgress: a value of 100 sets CurrentProgressPercent to
        /// 1.0.
        /// </summary>
        public double CurrentProgress
        {
            get
            {
                return _CurrentProgress;
            }
            set
            {
                if (_CurrentProgress != value)
                {
                    _CurrentProgress = value;
                    CurrentProgressPercent = value / 100.0d;
                    OnPropertyChanged();
                }
            }
        }

        private double _CurrentProgressPercent;
        public double CurrentProgressPercent
        {
            get
            {
                return _CurrentProgressPercent;
            }
            set
            {
                if (_CurrentProgressPercent != value)
                {
                    _CurrentProgressPercent = value;

                    OnPropertyChanged();
                }
            }
        }

        private string _ActualFile;
        public string ActualFile
        {
            get
            {
                return _ActualFile;
            }
            set
            {
                if (_ActualFile != value)
                {
                    _ActualFile = value;

                    OnPropertyChanged();
                }
            }
        }

        private NewsImage _SelectedImage;

        /// <summary>
        /// The setter returns at once and does its work on a thread-pool task. For a non-null image
        /// it fades news to transparent over 400 ms, waits, stores the image and notifies, then
        /// fades news back in. A null value is stored at once with no animation. Until the store
        /// happens, the getter still returns the previous image.
        /// </summary>
        public NewsImage SelectedImage
        {
            get
            {
                return _SelectedImage;
            }
            set
            {
                // This compares against the stored field, which lags behind during a fade. Setting
                // the same image twice within 400 ms therefore starts two tasks.
                if (_SelectedImage != value)
                {
                    Task.Run(async () =>
                    {
                        bool hasValue = value != null;
                        if (hasValue)
                        {
                            // Dispatcher.Invoke blocks the task until the animation has started on
                            // the UI thread that owns news.
                            news.Dispatcher.Invoke(() =>
                            {
                                news.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(400)), FillBehavior.HoldEnd));
                            });

                            // The delay matches the fade-out, so the image swap happens while news
                            // is fully transparent.
                            await Task.Delay(400);
                        }

                        // A newer selection made during the delay unmarks this image, which is
                        // then skipped.
                        if (!hasValue || value.IsSelected)
                        {
                            _SelectedImage = value;
                            // This is raised from a pool thread; WPF bindings marshal scalar
                            // property-change notifications to the UI thread.
                            OnPropertyChanged();
                        }

                        if (hasValue)
                        {
                            news.Dispatcher.Invoke(() =>
                            {
                                // HoldEnd keeps the opacity at 1 afterwards. The fade-in also runs
                                // for a skipped image, so news ends up visible either way.
                                news.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(400)), FillBehavior.HoldEnd));
                            });
                        }
                    });
                }
            }
        }

        private NewsImage[] _ImageSources;
        /// <summary>
        /// Unlike the other properties, this one notifies on every set, even when the same array is
        /// assigned again.
        /// </summary>
        public NewsImage[] ImageSources
        {
            get
            {
                return _ImageSources;
            }
            set
            {
                _ImageSources = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Открывает ссылку на facebook в браузере
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Facebook_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Handing the address to explorer opens it with the shell's default handler. Any
                // exception from Process.Start is caught and dropped.
                Process.Start("explorer", Interface.Facebook);
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Открывает ссылку на discord в браузере
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Discord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the same approach as Facebook_Click, with the Interface.Discord address.
                Process.Start("explorer", Interface.Discord);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Открывает ссылку на web-site в браузере
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Web_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the same approach as Facebook_Click, with the Interface.Web address.
                Process.Start("explorer", Interface.Web);
            }
            catch
            {

            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Game.StartInterface();
            }
            catch { }
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled before the patch starts, so a second click cannot begin
            // another run.
            Start.IsEnabled = false;
            Network.StartPatch();
        }

        /// <summary>
        /// Scales the grid uniformly once its Width reaches 90% of the primary screen width. On a
        /// 1920-unit screen the limit is 1728, so a grid 2000 wide gets 1728 / 2000 = 0.864 on both
        /// axes. A narrower grid, or one with no explicit Width (NaN), is left unscaled.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            double width = ((System.Windows.Controls.Grid)sender).Width;
            var screenWidth = SystemParameters.PrimaryScreenWidth;
            var maxWidth = screenWidth * 0.9;
            if (width >= maxWidth)
            {
                var scale = maxWidth / width;

                MainGridScaleTransform.ScaleX = scale;
                MainGridScaleTransform.ScaleY = scale;
            }
        }

        /// <summary>
        /// Перемещение окна
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is not pressed;
                // the catch absorbs it.
                DragMove();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Минимизирует (сворачивает) окно
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Завершает работу программы
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Close goes through Window_Closing, which delays the actual close until the fade-out
            // ends.
            Close();
        }

        /// <summary>
        /// The flag lets the second Close call through Window_Closing.
        /// </summary>
        private bool closeCompleted;

        private void FormFadeOut_Completed(object sender, EventArgs e)
        {
            // Set before Close, so Window_Closing lets this call proceed instead of restarting the
            // fade.
            closeCompleted = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The first close request is cancelled and starts FormFadeOut. When the storyboard
            // completes, its handler sets closeCompleted and calls Close again, and that call
            // succeeds.
            if (!closeCompleted)
            {
                ((Storyboard)FindResource("FormFadeOut")).Begin(this);
                e.Cancel = true;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string propertyName = "") 
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Ellipse_MouseLeftButtonDown calls Stop and Start on this timer, so it must be non-null
        /// before a news dot is clicked. Restarting it also resets its interval count.
        /// </summary>
        public DispatcherTimer newsTimer;

        /// <summary>
        /// Each dot's DataContext is its NewsImage. Clicking an image that is already selected does
        /// nothing. Any other click clears the first selected image, marks the clicked one and
        /// passes it to SelectedImage.
        /// </summary>
        private void Ellipse_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var ellipse = sender as Ellipse;
            var source = ellipse.DataContext;

            NewsImage image = source as NewsImage;
            if (image != null)
            {
                if (!image.IsSelected)
                {
                    newsTimer.Stop();
                    var actualSelected = ImageSources.FirstOrDefault((x) => x.IsSelected);
                    if (actualSelected != null)
                    {
                        // Cleared before the new image is marked, so an earlier SelectedImage task
                        // still in its delay finds IsSelected false.
                        actualSelected.IsSelected = false;
                    }

                    // The image is matched by reference, so only an image from the current
                    // ImageSources array gets selected.
                    var listedImage = ImageSources.FirstOrDefault((x) => x == image);
                    if (listedImage != null)
                    {
                        listedImage.IsSelected = true;
                        SelectedImage = listedImage;
                    }
                    newsTimer.Start();
                }
            }
        }
    }
}
