/*
 * A Pro add-in button that shows a modeless ImageLoader owned by the main window; the field holds
 * the open window, so clicks do nothing until its Closed handler clears it.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace MelroNor
{
    /// <summary>
    /// Opens the filters window, one at a time.
    /// </summary>
    internal class ShowImageLoader : Button
    {
        private ImageLoader _imageLoader;

        protected override void OnClick()
        {
            if (_imageLoader != null)
                return;
            _imageLoader = new ImageLoader();
            _imageLoader.Owner = FrameworkApplication.Current.MainWindow;
            _imageLoader.Closed += (o, e) => { _imageLoader = null; };
            _imageLoader.Show();
        }
    }
}
