/*
 * Shows one image at a time from a list of image addresses and lets the user step through them
 * with two clickable images. Setting DataSource, through the dependency property's change
 * callback, rebuilds the list, jumps to the first image and shows the arrows only when there is
 * more than one image. OnApplyTemplate fetches the template parts PrevButton, NextButton and
 * CurrentImage and replays the current DataSource, so it does not matter whether the template or
 * the data arrives first. Each click moves the index with wrap-around and reloads the picture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace torsavia.UI.Controls
{
    public class ImageView : Control
    {
        #region Variables

        /// <summary>
        /// The change callback hands each new value to the ImageView it was set on.
        /// </summary>
        public static readonly DependencyProperty DataSourceProperty =
            DependencyProperty.Register("DataSource", typeof(IEnumerable), typeof(ImageView),
                new PropertyMetadata(null, (d, e) => ((ImageView)d).OnDataSourcePropertyChanged(e.NewValue)));

        /// <summary>
        /// Each ImageView keeps its own image list, index and template parts.
        /// </summary>
        private List<string> _imgSources;
        private int _currentIndex = 0;
        private Image _prevButton;
        private Image _nextButton;
        private Image _currentImage;

        #endregion

        public ImageView()
        {
            Loaded += ImageView_Loaded;
        }

        private void ImageView_Loaded(object sender, RoutedEventArgs e)
        {
            DesignerProperties.GetIsInDesignMode(this);
        }

        public override void OnApplyTemplate()
        {
            _prevButton = GetTemplateChild("PrevButton") as Image;
            _nextButton = GetTemplateChild("NextButton") as Image;
            _currentImage = GetTemplateChild("CurrentImage") as Image;

            if (_prevButton != null)
            {
                // Removing before adding keeps a single handler when the template is applied again
                // to the same element.
                _prevButton.MouseLeftButtonDown -= PrevButton_MouseLeftButtonDown;
                _prevButton.MouseLeftButtonDown += PrevButton_MouseLeftButtonDown;
            }

            if (_nextButton != null)
            {
                _nextButton.MouseLeftButtonDown -= NextButton_MouseLeftButtonDown;
                _nextButton.MouseLeftButtonDown += NextButton_MouseLeftButtonDown;
            }

            // A DataSource set before the template existed is shown now.
            OnDataSourcePropertyChanged(DataSource);
            base.OnApplyTemplate();
        }

        /// <summary>
        /// Wraps backwards: with three images, index 0 becomes 2.
        /// </summary>
        private void PrevButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_imgSources == null || _imgSources.Count == 0)
            {
                return;
            }
            _currentIndex--;
            if (_currentIndex < 0) 
            {
                _currentIndex = _imgSources.Count - 1;
            }
            LoadCurrentImage();
        }
        private void NextButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_imgSources == null || _imgSources.Count == 0)
            {
                return;
            }
            // Wraps forwards: with three images, index 2 becomes (2+1)%3 = 0.
            _currentIndex = (_currentIndex + 1) % _imgSources.Count;
            LoadCurrentImage();
        }

        #region Expose Properties

        public IEnumerable DataSource
        {
            get { return (IEnumerable)GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        #endregion

        /// <summary>
        /// 当DataSource改变时，重新加载图片集合
        /// </summary>
        /// <param name="value">新的数据源</param>
        private void OnDataSourcePropertyChanged(object value)
        {            
            // A null DataSource is ignored, so the previous images, index and arrow visibility
            // remain. Items that are not strings are dropped by OfType. The index returns to 0
            // each time this runs, including on every template application.
            if (value != null)
            {                
                _imgSources = (value as IEnumerable).OfType<string>().ToList();
                _currentIndex = 0;
                LoadCurrentImage();
                var visible = _imgSources.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                if (_prevButton != null) _prevButton.Visibility = visible;
                if (_nextButton != null) _nextButton.Visibility = visible;
            }
        }

        private void LoadCurrentImage()
        {
            if (_imgSources == null || _imgSources.Count == 0 || _currentImage == null)
            {
                return;
            }
            Console.WriteLine(string.Format("CurrentIndex:{0}", _currentIndex));
            var currentImgSource = _imgSources[_currentIndex];
            // Each string becomes a Uri, absolute or relative; a string that is not a valid URI
            // makes this method throw UriFormatException.
            _currentImage.Source = new BitmapImage(new Uri(currentImgSource, UriKind.RelativeOrAbsolute));
        }
    }
}
