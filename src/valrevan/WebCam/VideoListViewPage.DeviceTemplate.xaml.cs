/*
 * Builds in code the layout for one device entry in a list. Each entry is a two-row grid: a
 * thumbnail across both columns, motion and record icons laid over its top edge, and a footer with
 * a colored connection dot and the device name. Every visual value and both tap commands come from
 * bindings on the item's binding context, so the template itself holds no state.
 */
using DLToolkit.Forms.Controls;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace valrevan.WebCam
{
    public partial class VideoListViewPage : ContentPage
    {
        /// <summary>
        /// Returns a new DataTemplate on each call, and its lambda builds a fresh, unshared grid
        /// each time the list creates a cell.
        /// </summary>
        private static DataTemplate CreateDeviceItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var itemGrid = new Grid
                {
                    HeightRequest = 162,
                    Margin = new Thickness(5, 0, 5, 5)
                };
                // The row heights (142 + 20 = 162) add up to the grid's HeightRequest, so the
                // thumbnail row and footer row fill the cell exactly.
                itemGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(142) });
                itemGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                // AspectFit scales the whole image to fit inside the 142-high row without
                // cropping.
                var thumbnail = new Image
                {
                    HeightRequest = 142,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 0, 0, 0),
                    Aspect = Aspect.AspectFit
                };
                Grid.SetRow(thumbnail, 0);
                Grid.SetColumnSpan(thumbnail, 2);
                thumbnail.SetBinding(Image.SourceProperty, "ConnectionThumbnailStream");
                itemGrid.Children.Add(thumbnail);

                // Added after the thumbnail in the same row, so it draws on top of it. With End
                // alignment in column 0, and the record icon's Start alignment in column 1, the
                // two icons meet at the middle of the cell.
                var motionImage = new Image
                {
                    HeightRequest = 25,
                    WidthRequest = 25,
                    Margin = new Thickness(0, 10, 5, 0),
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.End
                };
                Grid.SetRow(motionImage, 0);
                Grid.SetColumn(motionImage, 0);
                motionImage.SetBinding(Image.SourceProperty, "MotionSource");
                motionImage.SetBinding(VisualElement.OpacityProperty, "MotionOpacity");
                motionImage.SetBinding(VisualElement.IsEnabledProperty, "MotionIsEnabled");
                var motionTap = new TapGestureRecognizer();
                // Binding paths are plain strings checked only at runtime, so they must match the
                // item's property names exactly as written, including "Tabbed".
                motionTap.SetBinding(TapGestureRecognizer.CommandProperty, "MotionDetection_Tabbed");
                motionImage.GestureRecognizers.Add(motionTap);
                itemGrid.Children.Add(motionImage);

                // Mirrors the motion icon: same size and top margin, but its side margin faces the
                // centre line.
                var recImage = new Image
                {
                    HeightRequest = 25,
                    WidthRequest = 25,
                    Margin = new Thickness(5, 10, 0, 0),
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.Start
                };
                Grid.SetRow(recImage, 0);
                Grid.SetColumn(recImage, 1);
                recImage.SetBinding(Image.SourceProperty, "RecSource");
                recImage.SetBinding(VisualElement.OpacityProperty, "RecOpacity");
                recImage.SetBinding(VisualElement.IsEnabledProperty, "RecEnabled");
                var recTap = new TapGestureRecognizer();
                recTap.SetBinding(TapGestureRecognizer.CommandProperty, "Rec_Tabbed");
                recImage.GestureRecognizers.Add(recTap);
                itemGrid.Children.Add(recImage);

                // The negative top margin pulls the footer 5 units up into the thumbnail row.
                var footerGrid = new Grid
                {
                    Margin = new Thickness(0, -5, 0, 0)
                };
                Grid.SetRow(footerGrid, 1);
                Grid.SetColumnSpan(footerGrid, 2);
                // The fixed 15-wide column holds the 12x12 dot, aligned to its right edge, which
                // leaves a small gap before the name.
                footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) });
                footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                // An empty StackLayout used only as a colored square; only its background is
                // bound.
                var connectionIndicator = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End,
                    HeightRequest = 12,
                    WidthRequest = 12
                };
                Grid.SetColumn(connectionIndicator, 0);
                connectionIndicator.SetBinding(VisualElement.BackgroundColorProperty, "ConnectionColor");
                footerGrid.Children.Add(connectionIndicator);

                // The fixed width and tail truncation cut long names short with an ellipsis
                // instead of letting them wrap into the thumbnail.
                var nameLabel = new Label
                {
                    FontSize = 14,
                    WidthRequest = 147,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                Grid.SetColumn(nameLabel, 1);
                nameLabel.SetBinding(Label.TextProperty, "Name");
                footerGrid.Children.Add(nameLabel);

                itemGrid.Children.Add(footerGrid);
                return itemGrid;
            });
        }
    }
}
