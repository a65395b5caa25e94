/*
 * Builds, in code, the templates for a grouped list of snapshots. Each group header shows the
 * group's Key through a short-date converter taken from resources. Each item shows a thumbnail
 * over a placeholder icon, with a title and detail line below. Values come from bindings to Key,
 * MarkColor, ThumbnailPathFileName, Title and Detail on the bound objects.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace valrevan.WebCam {
    public partial class VideoListViewPage : ContentPage {

        #region Property: IValueConverter ShortDateConverter
        protected IValueConverter ShortDateConverter {
            get {
                object converter;
                // Page resources are checked before application resources, so a page-level
                // "shortDateConverter" wins. A resource that is not an IValueConverter yields null
                // here rather than falling through to the application.
                if ( Resources != null && Resources.TryGetValue ( "shortDateConverter", out converter ) ) {
                    return converter as IValueConverter;
                }
                if ( Application.Current?.Resources != null && Application.Current.Resources.TryGetValue ( "shortDateConverter", out converter ) ) {
                    return converter as IValueConverter;
                }
                // With null the header binding has no converter, and Key is shown as plain text.
                return null;
            }
        }
        #endregion


        #region GroupHeaderTemplate
        protected DataTemplate GroupHeaderTemplate () {
            return new DataTemplate ( () => {
                Label label = new Label {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = 50d,
                    Margin = new Thickness ( 10d, 0d, 0d, 0d ),
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = Device.GetNamedSize ( NamedSize.Medium, typeof ( Label ) ),
                    LineBreakMode = LineBreakMode.CharacterWrap,
                    BackgroundColor = Color.Transparent
                };
                // The property is read inside the template factory, so the resource lookup runs
                // again for each header the template creates.
                label.SetBinding ( Label.TextProperty, new Binding ( "Key", converter: ShortDateConverter ) );

                return new ViewCell {
                    View = label
                };
            } );
        }
        #endregion


        #region ItemTemplate
        protected DataTemplate ItemTemplate () {
            return new DataTemplate ( () => {
                Grid grid = new Grid {
                    HeightRequest = 165d,
                    Margin = new Thickness ( 5d, 0d, 5d, 5d )
                };
                grid.SetBinding ( VisualElement.BackgroundColorProperty, "MarkColor" );
                // The two rows, 145 and 20, add up to the grid's 165 height request.
                grid.RowDefinitions.Add ( new RowDefinition { Height = new GridLength ( 145d ) } );
                grid.RowDefinitions.Add ( new RowDefinition { Height = new GridLength ( 20d ) } );

                // The icon goes into row 0 before the thumbnail, so the thumbnail draws above it.
                // The icon stays visible wherever the thumbnail draws nothing, such as while its
                // source is unset or not yet loaded.
                Image fileImage = new Image {
                    Source = "file.png",
                    HeightRequest = 40d,
                    WidthRequest = 40d,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRow ( fileImage, 0 );
                grid.Children.Add ( fileImage );

                Image thumbnail = new Image {
                    HeightRequest = 145d,
                    Aspect = Aspect.AspectFit,
                    Margin = new Thickness ( 0d )
                };
                thumbnail.SetBinding ( Image.SourceProperty, "ThumbnailPathFileName" );
                Grid.SetRow ( thumbnail, 0 );
                grid.Children.Add ( thumbnail );

                StackLayout stack = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    Margin = new Thickness ( 2d, -7d, 2d, 5d )
                };
                Grid.SetRow ( stack, 1 );

                Label title = new Label {
                    FontSize = 14d,
                    WidthRequest = 55d,
                    FontAttributes = FontAttributes.Bold,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start
                };
                title.SetBinding ( Label.TextProperty, "Title" );
                stack.Children.Add ( title );

                Label detail = new Label {
                    FontSize = 14d,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                detail.SetBinding ( Label.TextProperty, "Detail" );
                stack.Children.Add ( detail );

                grid.Children.Add ( stack );
                return grid;
            } );
        }
        #endregion
    }
}
