/*
 * Builds two Xamarin.Forms data templates in code for the video list page: one for group headers
 * and one for each video item. The header template shows a group's Key as a date label, using a
 * converter looked up first in the page resources and then in the application's. The item template
 * lays out a two-row grid whose background, thumbnail, title and detail all come from bindings on
 * each item. Each template's factory runs once for every cell or view it creates, so the resource
 * lookup and the controls are rebuilt for each instance.
 */
using Android.Widget;
using Android;
using FM;
using DLToolkit.Forms.Controls;
using FM.IceLink;
using FM.WebSync;
using FM.WebSync.Subscribers;
using Newtonsoft.Json;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using valrevan.WebCam.Converter;
using Xamarin.Forms.Internals;
using valrevan.WebCam.Controls;
using Xamarin.Auth;
using Plugin.InputKit.Shared.Configs;
using System.Security.Policy;
using System.Runtime.CompilerServices;
using Java.Util.Regex;
using Android.Content.Res;
using Android.Media;
using Android.Telephony;
using WebClient = System.Net.WebClient;

namespace valrevan.WebCam
{
    public partial class VideoListViewPage : ContentPage
    {
        private DataTemplate CreateGroupHeaderTemplate()
        {
            return new DataTemplate(() =>
            {
                object shortDateConverter;
                // If neither the page nor the application holds "shortDateConverter", or what it
                // holds is not an IValueConverter, the `as` cast below yields null and the Key
                // binding runs without a converter.
                if (!Resources.TryGetValue("shortDateConverter", out shortDateConverter) && Application.Current != null)
                    Application.Current.Resources.TryGetValue("shortDateConverter", out shortDateConverter);

                var headerLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = 50d,
                    Margin = new Thickness(10d, 0d, 0d, 0d),
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    LineBreakMode = LineBreakMode.CharacterWrap,
                    BackgroundColor = Color.Transparent
                };
                headerLabel.SetBinding(Label.TextProperty, new Binding("Key", converter: shortDateConverter as IValueConverter));

                // The header comes back wrapped in a ViewCell, a Cell, while the item template
                // below returns its Grid directly as a View.
                return new ViewCell { View = headerLabel };
            });
        }

        private DataTemplate CreateVideoItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var itemGrid = new Grid
                {
                    HeightRequest = 165d,
                    Margin = new Thickness(5d, 0d, 5d, 5d)
                };
                itemGrid.SetBinding(VisualElement.BackgroundColorProperty, new Binding("MarkColor"));
                // The rows add up to 145 + 20 = 165, which is the grid's HeightRequest. The
                // thumbnail's 145 height fills row 0 exactly.
                itemGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(145d) });
                itemGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20d) });

                // The placeholder goes into row 0 before the thumbnail, so the thumbnail draws
                // over it. The 40x40 icon shows through wherever the bound image is missing or
                // fails to load.
                var placeholderImage = new Xamarin.Forms.Image
                {
                    Source = ImageSource.FromFile("file.png"),
                    HeightRequest = 40d,
                    WidthRequest = 40d,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRow(placeholderImage, 0);
                itemGrid.Children.Add(placeholderImage);

                var thumbnailImage = new Xamarin.Forms.Image
                {
                    HeightRequest = 145d,
                    Aspect = Aspect.AspectFit,
                    Margin = new Thickness(0d)
                };
                Grid.SetRow(thumbnailImage, 0);
                thumbnailImage.SetBinding(Xamarin.Forms.Image.SourceProperty, new Binding("ThumbnailPathFileName"));
                itemGrid.Children.Add(thumbnailImage);

                // The top margin of -7 pulls the caption up into the space of row 0, so the text
                // is not clipped by the tight 20-unit row.
                var captionLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    Margin = new Thickness(2d, -7d, 2d, 5d)
                };
                Grid.SetRow(captionLayout, 1);

                // A fixed 65-unit width keeps the titles in one column. The detail label takes the
                // rest of the row and is truncated at its end when too long.
                var titleLabel = new Label
                {
                    FontSize = 14d,
                    WidthRequest = 65d,
                    FontAttributes = FontAttributes.Bold,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start
                };
                titleLabel.SetBinding(Label.TextProperty, new Binding("Title"));
                captionLayout.Children.Add(titleLabel);

                var detailLabel = new Label
                {
                    FontSize = 14d,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                detailLabel.SetBinding(Label.TextProperty, new Binding("Detail"));
                captionLayout.Children.Add(detailLabel);

                // The caption stack is added only after both labels are in it. Its row was set
                // earlier, so it lands in row 1.
                itemGrid.Children.Add(captionLayout);

                return itemGrid;
            });
        }
    }
}
