using valrevan;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace valrevan.WebCam  
{  
    public partial class Options : ContentPage2
	{  
        /// <summary>
        /// Builds each row of the motion-detection time list as a ViewCell: start time, stop time
        /// and a delete icon in three fixed-width columns of one 50-unit row.
        /// </summary>
        private DataTemplate CreateMotionDetectionTimeTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 100 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 100 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 70 });
                grid.RowDefinitions.Add(new RowDefinition { Height = 50 });

                var startLabel = new Label
                {
                    FontSize = 16,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                // If no "timeSpanToString" resource is found, the converter is null and the raw
                // Start value is shown through its default string form.
                startLabel.SetBinding(Label.TextProperty, new Binding("Start", converter: FindConverter("timeSpanToString")));
                Grid.SetColumn(startLabel, 0);
                grid.Children.Add(startLabel);

                var stopLabel = new Label
                {
                    FontSize = 16,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                stopLabel.SetBinding(Label.TextProperty, new Binding("Stop", converter: FindConverter("timeSpanToString")));
                Grid.SetColumn(stopLabel, 1);
                grid.Children.Add(stopLabel);

                var deleteImage = new Image
                {
                    Source = "delete.png",
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                Grid.SetColumn(deleteImage, 2);
                var deleteTap = new TapGestureRecognizer();
                // The command is bound by path against the row's binding context, so each item
                // must expose MotionDetectionTimeDelete_Tabbed, or the tap does nothing.
                deleteTap.SetBinding(TapGestureRecognizer.CommandProperty, "MotionDetectionTimeDelete_Tabbed");
                deleteImage.GestureRecognizers.Add(deleteTap);
                grid.Children.Add(deleteImage);

                return new ViewCell { View = grid };
            });
        }

        /// <summary>
        /// Page resources are searched before application resources, so a page-level entry with the
        /// same key wins. Returns null when the key is absent or the value is not an
        /// IValueConverter.
        /// </summary>
        private IValueConverter FindConverter(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value as IValueConverter;
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as IValueConverter;
            return null;
        }
	}  

}
