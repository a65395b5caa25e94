/*
 * Loads the shared options model from its device info when the page is built, and writes the
 * edited values back and sends them when the page is left. The constructor fills the model between
 * setting SetFromProgram to true and back to false, so those assignments are marked as coming from
 * code rather than from the user. OptionOpen is true while the page is shown and cleared once its
 * values are sent. Templates built in code supply the rows for the day list and the motion
 * detection time list.
 */
using System;
using System.Linq;
using valrevan;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace valrevan.WebCam  
{  
    /// <summary>
    /// Options of the device that OptionsModelHolder.DeviceInfo holds (this camera, a remote camera or this viewer)
    /// and the global options; the values are loaded when the page is created and sent when it is left.
    /// </summary>
    public partial class Options : ContentPage2
	{  
        public Options()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            var model = App.Instance.OptionsModelHolder;
            // Cleared again at the end of OnDisappearing; OnAppearing sets it back when the page
            // returns to the top.
            model.OptionOpen = true;
            BindingContext = model;
            lblTitle.Text = App.Instance.GetTranslation("menuItemOptions");
            BindableLayout.SetItemTemplate(stackDays, CreateDayItemTemplate());
            listMotionDetectionTimes.ItemTemplate = CreateMotionDetectionTimeTemplate();
            // The device section is hidden only when the rule is Viewer.
            stackDevice.IsVisible = model.Rule != Rule.Viewer;

            var di = model.DeviceInfo;
            model.SetFromProgram = true;
            // The resolution and compression lists must be filled here, before the selections
            // below search them.
            model.UpdateResolutionList();
            model.UpdateCompressinList();
            model.Name = di.name;
            model.VideoDuration = di.videoDuration.ToString();
            // A match needs equal width, height and frame rate. If the stored resolution, say
            // 1920x1080 at 30, is not in the list, the model's normal resolution is chosen
            // instead.
            model.SelectedResolution = model.Resolutions.FirstOrDefault(r => r.Width == di.selectedResolution.Width && r.Height == di.selectedResolution.Height && r.FrameRate == di.selectedResolution.FrameRate) ?? model.GetNormalResolution();
            // There is no fallback here: an ID missing from the list leaves the selection null.
            model.SelectedCompression = model.Compressions.FirstOrDefault(c => c.ID == di.selectedCompressionID);
            model.RadioMotionOrBabyphone = (int)di.motionOrBabyphone;
            model.RadioMotionDetectionAction = (int)di.motionDetectionAction;
            model.RadioCameraVersion = (int)di.cameraVersion;
            // The description text follows the mode: motion detection or babyphone.
            model.LblMotionDetectionDescription = App.Instance.GetTranslation(di.motionOrBabyphone == MotionOrBabyphoneEnum.Motion ? "lblMotionDetectionDescription" : "lblBabyphoneDescription");
            model.SetFromProgram = false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            App.Instance.OptionsModelHolder.OptionOpen = true;
        }

        /// <summary>
        /// Writes the values back to the device info and sends them; a new resolution or camera interface restarts a
        /// remote camera.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            var model = App.Instance.OptionsModelHolder;
            var di = model.DeviceInfo;
            var restart = false;

            di.name = model.Name;
            // Text that does not parse, such as an empty field or "abc", keeps the previous video
            // duration.
            if (int.TryParse(model.VideoDuration, out int videoDuration))
                di.videoDuration = videoDuration;
            var r = model.SelectedResolution;
            // A null selection leaves the resolution as it was; a restart is requested only when
            // width, height or frame rate differs.
            if (r != null && (r.Width != di.selectedResolution.Width || r.Height != di.selectedResolution.Height || r.FrameRate != di.selectedResolution.FrameRate))
            {
                // A new Resolution is stored, so the device info holds its own object rather than
                // the list item.
                di.selectedResolution = new Resolution { Width = r.Width, Height = r.Height, FrameRate = r.FrameRate };
                restart = true;
            }
            if (model.SelectedCompression != null)
                di.selectedCompressionID = model.SelectedCompression.ID;
            di.motionOrBabyphone = (MotionOrBabyphoneEnum)model.RadioMotionOrBabyphone;
            di.motionDetectionAction = (MotionDetectionActionEnum)model.RadioMotionDetectionAction;
            // The enum is compared as an int with the radio value; only a change requests a
            // restart.
            if ((int)di.cameraVersion != model.RadioCameraVersion)
            {
                di.cameraVersion = (CameraVersionEnum)model.RadioCameraVersion;
                restart = true;
            }

            // A remote camera gets its options and the restart flag; in every other rule the
            // device's own info is sent and saved locally.
            if (model.Rule == Rule.OptionRemoteCamera)
                App.Instance.SendOptionsToCamera(di, restart);
            else
                App.Instance.SendMyDeviceInfoAndSaveLocal();

            // Global options are saved and sent on every exit, whatever the rule.
            App.Instance.SaveGlobalOptions();
            App.Instance.SendGlobalOptions();
            App.Instance.UpdateDetectionTimer();

            model.OptionOpen = false;
        }

        private void btnAddMotionDetection_Clicked(object sender, EventArgs e)
        {
            var model = App.Instance.OptionsModelHolder;
            // The new interval takes its bounds from the model's current Start and Stop values.
            model.AddMotionDetectionItem(model.Start, model.Stop);
        }

        private void btnDelete_Clicked(object sender, EventArgs e)
        {
            App.Instance.OptionsModelHolder.DeleteVideosAndSnapshots();
        }

        private async void btnBack_Click()
        {
            await Navigation.PopAsync();
        }

        private DataTemplate CreateMotionDetectionTimeTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                // Three fixed columns hold start time, stop time and the delete icon in one
                // 50-unit row.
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
                // If the converter key is not found, FindConverter returns null and the binding
                // runs with no converter.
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
                // The command is bound on the row's item, so tapping the icon in a row runs that
                // item's own delete command.
                deleteTap.SetBinding(TapGestureRecognizer.CommandProperty, "MotionDetectionTimeDelete_Tabbed");
                deleteImage.GestureRecognizers.Add(deleteTap);
                grid.Children.Add(deleteImage);

                return new ViewCell { View = grid };
            });
        }

        private IValueConverter FindConverter(string key)
        {
            object value;
            // The page's resources are searched before the application's. A key whose value is not
            // an IValueConverter yields null through the as cast.
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value as IValueConverter;
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as IValueConverter;
            return null;
        }
	}  

}
