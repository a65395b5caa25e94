// Stands in for Plugin.InputKit: RadioButton and RadioButtonGroupView as small working views (a tap checks one button of the group,
// SelectedIndex follows and SelectedItemChanged is raised); the other namespaces are only imported.
using System;
using System.Linq;
using Xamarin.Forms;

namespace Plugin.InputKit { internal static class Placeholder { } }
namespace Plugin.InputKit.Shared { internal static class Placeholder { } }
namespace Plugin.InputKit.Shared.Configs { internal static class Placeholder { } }

namespace Plugin.InputKit.Shared.Controls
{
    public class RadioButton : StackLayout
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(RadioButton), null,
            propertyChanged: (b, o, n) => ((RadioButton)b).label.Text = (string)n);
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(RadioButton), false,
            propertyChanged: (b, o, n) => ((RadioButton)b).mark.Text = (bool)n ? "\u25C9" : "\u25CB");
        readonly Label mark = new Label { Text = "\u25CB", VerticalOptions = LayoutOptions.Center }, label = new Label { VerticalOptions = LayoutOptions.Center };

        public RadioButton()
        {
            Orientation = StackOrientation.Horizontal;
            Children.Add(mark);
            Children.Add(label);
            GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { if (Parent is RadioButtonGroupView g) g.Select(this); else IsChecked = true; }) });
        }

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
    }

    public class RadioButtonGroupView : StackLayout
    {
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(RadioButtonGroupView), -1,
            BindingMode.TwoWay, propertyChanged: (b, o, n) => ((RadioButtonGroupView)b).OnSelectedIndexChanged());

        public event EventHandler SelectedItemChanged;
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }

        RadioButton[] Buttons => Children.OfType<RadioButton>().ToArray();

        internal void Select(RadioButton button) => SelectedIndex = Array.IndexOf(Buttons, button);

        void OnSelectedIndexChanged()
        {
            CheckSelected();
            SelectedItemChanged?.Invoke(this, EventArgs.Empty);
        }

        void CheckSelected()
        {
            var buttons = Buttons;
            for (int i = 0; i < buttons.Length; i++) buttons[i].IsChecked = i == SelectedIndex;
        }

        // A button added after SelectedIndex was set (as XAML does) shows the selection too.
        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            CheckSelected();
        }
    }
}
