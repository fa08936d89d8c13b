/*
 * Holds a four-point polygon and an image path for a view, and turns the path into a loadable
 * bitmap on demand. Setting SnakeImagePath notifies listeners of both the path and
 * SnakeImageSource, so a bound image reloads from the new file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace mibelia.ViewModels {
    public class SnakeViewModel : MIBELIAViewModelBase {
        /// <summary>
        /// The lock is static, so all instances share it, and it guards only the field writes. The
        /// getters read without it, and change notifications are raised outside it.
        /// </summary>
        private static readonly object _locker = new object();
        public PointCollection SnakePoints {
            get {
                return _snakePoints;
            }
            set {
                lock (_locker) {
                    _snakePoints = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("SnakePoints"));
            }
        }
        /// <summary>
        /// Starts empty with room for four points; the constructor replaces it.
        /// </summary>
        private PointCollection _snakePoints = new PointCollection(4);

        public String SnakeImagePath {
            get {
                return _snakeImagePath;
            }
            set {
                lock (_locker) {
                    _snakeImagePath = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("SnakeImagePath"));
                OnPropertyChanged(new PropertyChangedEventArgs("SnakeImageSource"));
            }
        }

        /// <summary>
        /// Builds a new bitmap on every read, loading the file fully at EndInit and bypassing the
        /// image cache, so a changed file at the same path is read afresh. Any exception returns
        /// UnsetValue, so the binding uses its fallback instead.
        /// </summary>
        public Object SnakeImageSource {
            get {
                BitmapImage result = new BitmapImage();
                try {
                    result.BeginInit();
                    result.CacheOption = BitmapCacheOption.OnLoad;
                    result.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    result.UriSource = new Uri(this._snakeImagePath, UriKind.Relative);
                    result.EndInit();
                }
                catch {
                    return DependencyProperty.UnsetValue;
                }

                return result;
            }
        }

        private String _snakeImagePath = "..\\..\\..\\Testbilder\\test1.jpg";

        public SnakeViewModel() {
            this.LabelText = "MIBELIA Snake Log";
            this.LogText = "3DInsight VR-Wall management utility\n\nWelcome.\n\n";
            // test2.jpg is loaded in place of test1.jpg only when it exists.
            if (File.Exists(@"..\..\..\Testbilder\test2.jpg")) {
                this.SnakeImagePath = @"..\..\..\Testbilder\test2.jpg";
                OnPropertyChanged(new PropertyChangedEventArgs("SnakeImageSource"));
            }

            // Replaces the collection through the setter, then adds four corner points. Adding
            // points does not go through the setter, so no PropertyChanged is raised for them.
            SnakePoints = new PointCollection();
            SnakePoints.Add(new Point(100.0, 100.0));
            SnakePoints.Add(new Point(400.0, 120.0));
            SnakePoints.Add(new Point(450.0, 500.0));
            SnakePoints.Add(new Point(80.0, 600.0));
        }
    }
}
