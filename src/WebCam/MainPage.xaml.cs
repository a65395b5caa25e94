/*
 * Shows a live webcam picture and, once a background frame has been stored, applies one of six
 * selectable effects to the parts of the picture that differ from it. The capture device feeds a
 * hidden rectangle through a video brush, and on every render tick that rectangle is drawn into a
 * shared 320×240 bitmap that the visible image shows. Each tick marks changed pixels in a move
 * mask by comparing brightness against the stored background, can thin that mask, then lets the
 * chosen effect rewrite the bitmap from the mask, the background and the current frame. Other
 * handlers start and stop capture, set frame rates, switch full-screen layout, mirror the view and
 * save the bitmap as a BMP file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Browser;

namespace WebCam {
  public partial class MainPage : UserControl {
    /// <summary>
    /// Host content, shared by the full-screen toggle, the layout handlers and the full-screen size
    /// calculation.
    /// </summary>
    private Content contentObject = Application.Current.Host.Content;

    private Rainbow rainbow = new Rainbow();

    private CaptureSource captureSource;
    /// <summary>
    /// Hidden element painted by the capture brush; it is the source that every frame is rendered
    /// from.
    /// </summary>
    private Rectangle video_source;
    //video_source = cameraWidth x cameraHeight
    //CameraView   = cameraWidth x cameraHeight
    private WriteableBitmap wbmp;
    private Thermography thermography;
    private Mosaic mosaic;
    private AsciiArt asciiArt;
    /// <summary>
    /// The 320×240 size drives the buffer length, the centre point and the row stride used for
    /// pixel indexing.
    /// </summary>
    private int cameraWidth = 320;
    private int cameraHeight = 240;
    /// <summary>
    /// Equals 320 × 240, the pixel count of the bitmap, background and move arrays.
    /// </summary>
    private int cameraLength = 76800;
    private int centerX;
    private int centerY;
    /// <summary>
    /// Brightness difference (0 to 255 scale) a pixel must exceed to count as moving; set from the
    /// numeric control.
    /// </summary>
    private int limit = 15;
    /// <summary>
    /// Snapshot of the bitmap's pixels taken when the background is set; effects read from it
    /// instead of the live frame.
    /// </summary>
    private int[] background;
    /// <summary>
    /// Per-pixel mask: non-zero means the pixel differs from the background. It is cleared and
    /// rebuilt each frame.
    /// </summary>
    private int[] move;
    /// <summary>
    /// Frame rate of the chosen format, used when the rate box is on "auto".
    /// </summary>
    private int fps = 60;
    private bool filterActive;
    /// <summary>
    /// Set when no capture device exists, so the render handler returns before touching the bitmap.
    /// </summary>
    private bool captureError;


    public MainPage() {
      InitializeComponent();

      Loaded += MainPage_Loaded;
      contentObject.FullScreenChanged += contentObject_FullScreenChanged;
      contentObject.Resized += contentObject_Resized;
      CompositionTarget.Rendering += CompositionTarget_Rendering;
    }


    /// <summary>
    /// Fills the device and format lists, builds the hidden video source, then creates the bitmap
    /// and the effect objects that share it.
    /// </summary>
    void MainPage_Loaded(object sender, RoutedEventArgs e) {
      cameraComboBox.ItemsSource = CaptureDeviceConfiguration.GetAvailableVideoCaptureDevices();
      //有効なカメラがシステムに見つからないとき
      if (cameraComboBox.Items.Count == 0) {
        // With no device, every control is disabled and the method returns, so the bitmap and
        // effect objects are never created.
        captureError = true;
        //コントローラを無効にする
        button1.IsEnabled = false;
        button2.IsEnabled = false;
        fullScreen.IsEnabled = false;
        snapShotButton.IsEnabled = false;
        FilterSelectComboBox.IsEnabled = false;
        cameraComboBox.IsEnabled = false;
        formatComboBox.IsEnabled = false;
        fpsComboBox.IsEnabled = false;
        mirrorCheckBox.IsEnabled = false;
        noiseCheckBox.IsEnabled = false;
        numericUpDown1.IsEnabled = false;
        textBlock1.Foreground = new SolidColorBrush(Color.FromArgb(255, 130, 156, 32));
        textBlock4.Foreground = new SolidColorBrush(Color.FromArgb(255, 130, 156, 32));

        MessageBox.Show("有効なデバイスが見つかりませんでした。", "error", MessageBoxButton.OK);
        return;
      }
      // This raises the camera selection handler while captureSource is still null, so that
      // handler skips its work here.
      cameraComboBox.SelectedIndex = 0;

      //ビデオソースを作る
      captureSource = new CaptureSource();
      captureSource.VideoCaptureDevice = (VideoCaptureDevice)cameraComboBox.SelectedItem;

      //フォーマットを初期化する
      formatComboBox.ItemsSource = captureSource.VideoCaptureDevice.SupportedFormats;
      formatComboBox.SelectedIndex = 0;

      VideoBrush videoBrush = new VideoBrush();
      videoBrush.SetSource(captureSource);

      video_source = new Rectangle();
      video_source.Width = cameraWidth;
      video_source.Height = cameraHeight;
      video_source.Fill = videoBrush;
      video_source.Visibility = Visibility.Collapsed;
      LayoutRoot.Children.Add(video_source);

      // The order of these entries must match the case numbers in the render handler's switch.
      FilterSelectComboBox.Items.Add("ノベルゲーム");
      FilterSelectComboBox.Items.Add("光学迷彩");
      FilterSelectComboBox.Items.Add("サーモグラフィ");
      FilterSelectComboBox.Items.Add("モザイク");
      FilterSelectComboBox.Items.Add("アスキーアート");
      FilterSelectComboBox.Items.Add("レインボー");
      FilterSelectComboBox.SelectedIndex = 0;

      fpsComboBox.Items.Add("auto");
      fpsComboBox.Items.Add("60");
      fpsComboBox.Items.Add("30");
      fpsComboBox.Items.Add("15");
      fpsComboBox.SelectedIndex = 0;

      cameraInitialize();

      // Must follow cameraInitialize, because each effect is given the bitmap it creates.
      thermography = new Thermography(wbmp);
      mosaic = new Mosaic(wbmp);
      asciiArt = new AsciiArt(wbmp);
    }
    
    /// <summary>
    /// Allocates the background and move buffers and resizes the source and view to the camera
    /// size. It then creates the bitmap from the hidden element.
    /// </summary>
    private void cameraInitialize() {
      background = new int[cameraLength];
      move = new int[cameraLength];

      video_source.Width = cameraWidth;
      video_source.Height = cameraHeight;
      CameraView.Width = cameraWidth;
      CameraView.Height = cameraHeight;

      centerX = cameraWidth / 2;
      centerY = cameraHeight / 2;

      wbmp = new WriteableBitmap(video_source, null);
      CameraView.Source = wbmp;
    }

    /// <summary>
    /// Runs once per rendered frame. It copies the camera picture into the bitmap, and while a
    /// background is set it rebuilds the mask and applies the selected effect in place.
    /// </summary>
    private void CompositionTarget_Rendering(object sender, EventArgs e) {
      if (captureError)
        return;

      wbmp.Render(video_source, null);
      wbmp.Invalidate();

      if (filterActive) {
        //初期化
        for (int i = 0; i < cameraLength; i++) {
          move[i] = 0x0000;
        }

        // Marks pixels whose brightness differs from the background by more than limit.
        match(background, wbmp);

        if (noiseCheckBox.IsChecked.Value) {
          medianSmooth(move);
        }

        int color2;

        switch (FilterSelectComboBox.SelectedIndex) {
          case 0://ノベルゲーム
            for (int i = 0; i < cameraLength; i++) {
              if (move[i] != 0x0000) {
                // Blend colour: opaque pure blue.
                color2 = unchecked((int)0xff0000ff);
                // Each colour channel is the average of background and blue, and alpha is taken
                // from the background. A background red of 200 gives 100; a blue of 40 gives (40 +
                // 255) / 2 = 147.
                wbmp.Pixels[i] = (((background[i] >> 24) & 0xff) << 24)
                  | ((byte)((((background[i] >> 16) & 0xff) * 0.5) + (((color2 >> 16) & 0xff) * 0.5)) << 16)
                  | ((byte)((((background[i] >> 8) & 0xff) * 0.5) + (((color2 >> 8) & 0xff) * 0.5)) << 8)
                  | (byte)(((background[i] & 0xff) * 0.5) + ((color2 & 0xff) * 0.5));
              } else {
                wbmp.Pixels[i] = background[i];
              }
            }
            break;
          case 1://光学迷彩
            opticalCamo(background, wbmp);
            break;
          case 2://サーモグラフィ
            thermography.update(move, wbmp);
            break;
          case 3://モザイク
            mosaic.update(move, background, wbmp);
            break;
          case 4://アスキーアート
            asciiArt.update(move, background, wbmp);
            break;
          case 5://レインボー
            rainbow.update(move, wbmp);
            break;
        }
      }
    }

    private void contentObject_FullScreenChanged(object sender, EventArgs e) {
      // Fits a 4:3 view to the screen height and centres it. At 1920×1080 the width is 1440 and
      // the left edge is (1920 − 1440) / 2 = 240.
      double vsWidth = contentObject.ActualHeight / 3.0 * 4.0;
      double vsLeft = (contentObject.ActualWidth - vsWidth) / 2;
      Canvas.SetLeft(CameraView, vsLeft);
      Canvas.SetTop(CameraView, 0);
      CameraView.Width = vsWidth;
      CameraView.Height = contentObject.ActualHeight;
      
      button1.Visibility = Visibility.Collapsed;
      button2.Visibility = Visibility.Collapsed;
      fullScreen.Visibility = Visibility.Collapsed;
      snapShotButton.Visibility = Visibility.Collapsed;
      FilterSelectComboBox.Visibility = Visibility.Collapsed;
      cameraComboBox.Visibility = Visibility.Collapsed;
      formatComboBox.Visibility = Visibility.Collapsed;
      fpsComboBox.Visibility = Visibility.Collapsed;
      mirrorCheckBox.Visibility = Visibility.Collapsed;
      noiseCheckBox.Visibility = Visibility.Collapsed;
      numericUpDown1.Visibility = Visibility.Collapsed;
      textBlock1.Visibility = Visibility.Collapsed;
      textBlock2.Visibility = Visibility.Collapsed;
      textBlock3.Visibility = Visibility.Collapsed;
      textBlock4.Visibility = Visibility.Collapsed;

      rectangle1.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Puts back the fixed 480×360 view at (14, 43) and shows all controls again.
    /// </summary>
    private void contentObject_Resized(object sender, EventArgs e) {
      Canvas.SetLeft(CameraView, 14);
      Canvas.SetTop(CameraView, 43);
      CameraView.Width = 480;
      CameraView.Height = 360;

      button1.Visibility = Visibility.Visible;
      button2.Visibility = Visibility.Visible;
      fullScreen.Visibility = Visibility.Visible;
      snapShotButton.Visibility = Visibility.Visible;
      FilterSelectComboBox.Visibility = Visibility.Visible;
      cameraComboBox.Visibility = Visibility.Visible;
      formatComboBox.Visibility = Visibility.Visible;
      fpsComboBox.Visibility = Visibility.Visible;
      mirrorCheckBox.Visibility = Visibility.Visible;
      noiseCheckBox.Visibility = Visibility.Visible;
      numericUpDown1.Visibility = Visibility.Visible;
      textBlock1.Visibility = Visibility.Visible;
      textBlock2.Visibility = Visibility.Visible;
      textBlock3.Visibility = Visibility.Visible;
      textBlock4.Visibility = Visibility.Visible;

      rectangle1.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Toggles capture. Stopping also clears the background mode. Starting asks for device access,
    /// applies the chosen device and format, and sets the frame rate, then enables the background
    /// button.
    /// </summary>
    private void button1_Click(object sender, RoutedEventArgs e) {
      if (captureSource.VideoCaptureDevice != null && captureSource.State == CaptureState.Started) {
        captureSource.Stop();
        filterActive = false;
        //表示系
        button1.Content = "カメラ起動";
        button2.Content = "背景セット";
        button2.IsEnabled = false;
      } else {
        if (CaptureDeviceConfiguration.RequestDeviceAccess()) {
          if (captureSource.VideoCaptureDevice != null) {
            try {
              captureSource.VideoCaptureDevice = (VideoCaptureDevice)cameraComboBox.SelectedItem;
              captureSource.VideoCaptureDevice.DesiredFormat = (VideoFormat)formatComboBox.SelectedItem;

              // Rounds the format rate up, so 29.97 becomes 30. A format reporting 0 falls back to
              // 15.
              fps = (int)Math.Ceiling(captureSource.VideoCaptureDevice.DesiredFormat.FramesPerSecond);
              if (fps == 0) {
                fps = 15;
              }
              if (fpsComboBox.SelectedIndex == 0) {
                Application.Current.Host.Settings.MaxFrameRate = fps;
              }

              captureSource.Start();
            } catch (Exception ex) {
              MessageBox.Show(ex.Message, "error", MessageBoxButton.OK);
              return;
            }
            
            //表示系
            button1.Content = "カメラ停止";
            button2.IsEnabled = true;
          }
        }
      }
    }

    /// <summary>
    /// Toggles filtering. Setting it copies the current frame as the background, so the scene
    /// should be empty when pressed.
    /// </summary>
    private void button2_Click(object sender, RoutedEventArgs e) {
      if (filterActive) {
        filterActive = false;
        button2.Content = "背景セット";
      } else {
        background = (int[])wbmp.Pixels.Clone();
        filterActive = true;
        button2.Content = "背景取消し";
      }
    }

    private void fullScreen_Click(object sender, RoutedEventArgs e) {
      contentObject.IsFullScreen = !contentObject.IsFullScreen;
    }

    private void CameraView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
      contentObject.IsFullScreen = !contentObject.IsFullScreen;
    }

    private void numericUpDown1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
      // Guards against the event arriving before the control field is assigned.
      if (numericUpDown1 != null) {
        limit = (int)numericUpDown1.Value;
      }
    }

    /// <summary>
    /// Reads the formats of the newly chosen device through a temporary source, leaving the running
    /// source unchanged until capture is next started.
    /// </summary>
    private void cameraComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      if (captureSource != null) {
        CaptureSource temp = new CaptureSource();
        temp.VideoCaptureDevice = (VideoCaptureDevice)cameraComboBox.SelectedItem;
        formatComboBox.ItemsSource = temp.VideoCaptureDevice.SupportedFormats;
        formatComboBox.SelectedIndex = 0;
      }
    }

    private void mirrorCheckBox_Checked(object sender, RoutedEventArgs e) {
      ScaleTransform scaleTransform = new ScaleTransform();
      // Negative X scale flips the view horizontally; only the display is mirrored, not the saved
      // pixels.
      scaleTransform.ScaleX = -1;
      CameraView.RenderTransform = scaleTransform;
    }

    private void mirrorCheckBox_Unchecked(object sender, RoutedEventArgs e) {
      CameraView.RenderTransform = null;
    }

    /// <summary>
    /// Copies the current pixels, then writes them as an uncompressed 32-bit BMP to a file the user
    /// picks.
    /// </summary>
    private void snapShotButton_Click(object sender, RoutedEventArgs e) {
      // The copy is taken before the dialog opens, so the saved image is the frame shown at click
      // time.
      WriteableBitmap temp = new WriteableBitmap(wbmp.PixelWidth, wbmp.PixelHeight);
      for(int i=0;i<temp.Pixels.Length;i++){
        temp.Pixels[i] = wbmp.Pixels[i];
      }
      SaveFileDialog dialog = new SaveFileDialog();

      // ダイアログのフィルタを設定します。
      dialog.DefaultExt = "bmp";
      dialog.Filter = "BMPファイル(*.bmp)|*.bmp";
      dialog.FilterIndex = 1;

      if (dialog.ShowDialog() == true){

        using (BinaryWriter fileWriter = new BinaryWriter(dialog.OpenFile())) {
          fileWriter.Write((Byte)0x42);
          fileWriter.Write((Byte)0x4d);

          // File size: 14-byte file header plus 40-byte info header (54) plus four bytes per
          // pixel.
          fileWriter.Write(54 + temp.Pixels.Length * 4);
          fileWriter.Write(0);
          fileWriter.Write(54);//ヘッダのサイズ
          fileWriter.Write(40);//情報ヘッダサイズ

          fileWriter.Write(temp.PixelWidth);//画像幅
          // A negative height marks the rows as stored top to bottom, the same order as the pixel
          // array.
          fileWriter.Write(-temp.PixelHeight);//画像高さ

          fileWriter.Write((Int16)1);//プレーン数
          fileWriter.Write((Int16)32);//ビット数

          // Zero fields for compression, image size, resolution and palette counts complete the
          // 40-byte info header.
          fileWriter.Write(new byte[24]);//残りのヘッダ部分

          foreach (int i in temp.Pixels) {
            // Each int is written little-endian, so an ARGB pixel becomes the bytes B, G, R, A
            // that a 32-bit BMP expects.
            fileWriter.Write(i);
          }
        }
      } 
    }

    private void fpsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      // Index 0 ("auto") uses the format-derived rate; the others set the fixed 60, 30 or 15 shown
      // in the list.
      switch(fpsComboBox.SelectedIndex){
        case 0:
          Application.Current.Host.Settings.MaxFrameRate = fps;
          break;
        case 1:
          Application.Current.Host.Settings.MaxFrameRate = 60;
          break;
        case 2:
          Application.Current.Host.Settings.MaxFrameRate = 30;
          break;
        case 3:
          Application.Current.Host.Settings.MaxFrameRate = 15;
          break;
      }
    }
    
    //色が近いかどうかを調べて動くピクセルを記録
    private void match(int[] background, WriteableBitmap wbm) {
      for (int i = 0; i < cameraLength; i++) {
        if (matchColor(background[i], wbm.Pixels[i])) {
          // Only sets entries to opaque green; the render handler cleared the mask beforehand.
          move[i] = unchecked((int)0xff00ff00);
        }
      }
    }

    //色が近いかどうかを調べる
    private bool matchColor(int color, int color2) {
      // Luma with weights 306, 601 and 117, which sum to 1024, so shifting by 10 keeps 0 to 255.
      // Pure white gives 255.
      int gray = (306 * ((color >> 16) & 0xff) + 601 * ((color >> 8) & 0xff) + 117 * (color & 0xff)) >> 10;
      int gray2 = (306 * ((color2 >> 16) & 0xff) + 601 * ((color2 >> 8) & 0xff) + 117 * (color2 & 0xff)) >> 10;
      // True when the brightness values differ by more than limit, which is what marks a pixel as
      // moving.
      return Math.Abs(gray - gray2) > limit;
    }

    /// <summary>
    /// Moving pixels copy a background pixel pulled toward the image centre, more for brighter
    /// pixels. Still pixels copy the background directly.
    /// </summary>
    private void opticalCamo(int[] background, WriteableBitmap wbm) {
      double pint;

      for (int i = 0; i < cameraLength; i++) {
        if (move[i] != 0x0000) {
          // The weighted sum shifted by 8 lands in 0 to 1020.
          pint = 306 * ((wbm.Pixels[i] >> 16) & 0xff) + 601 * ((wbm.Pixels[i] >> 8) & 0xff) + 117 * (wbm.Pixels[i] & 0xff) >> 8;
          // Scale factor from 1 up to about 1.2. Since it is at least 1, the sampled point lies
          // between the pixel and the centre. With ix = 0, centerX = 160 and pint = 1.2, the
          // column is 160 − 160 / 1.2 ≈ 26.
          pint = (pint / 5120) + 1;
          int ix = i % cameraWidth;
          int iy = i / cameraWidth;
          wbm.Pixels[i] = background[(int)(centerX - (centerX - ix) / pint) + cameraWidth * (int)(centerY - (centerY - iy) / pint)];
        } else {
          wbm.Pixels[i] = background[i];
        }
      }
    }

    //縮小・拡大するとき、背景が動いているとき帯状のノイズ画像が出現する。これを軽減する
    private void medianSmooth(int[] cell) {
      for (int iy = 0; iy < cameraHeight; iy++) {
        for (int ix = 0; ix < cameraWidth; ix++) {
          int countMove = 0;
          for (int i = 0; i < 8; i++) {
            int x = 0;
            int y = 0;
            switch (i) {
              case 0:
                y = iy - 1;
                x = ix - 1;
                break;
              case 1:
                y = iy - 1;
                x = ix;
                break;
              case 2:
                y = iy - 1;
                x = ix + 1;
                break;
              case 3:
                y = iy;
                x = ix - 1;
                break;
              case 4:
                y = iy;
                x = ix + 1;
                break;
              case 5:
                y = iy + 1;
                x = ix - 1;
                break;
              case 6:
                y = iy + 1;
                x = ix;
                break;
              case 7:
                y = iy + 1;
                x = ix + 1;
                break;
            }
            if (y >= 0 && y < cameraHeight && x >= 0 && x < cameraWidth) {
              if (cell[(x) + (cameraWidth) * (y)] != 0x000) {
                countMove++;
              }
            }
          }
          if (countMove < 4) {
            cell[ix + (cameraWidth) * iy] = 0x000;
          }
        }
      }
    }
  }//MainPage
}//WebCam
