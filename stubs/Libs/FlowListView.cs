// Stands in for DLToolkit.Forms.Controls (FlowListView): a ListView that shows FlowItemsSource in rows of columns made from
// FlowColumnTemplate (as many columns as FlowColumnMinWidth fits), grouped when IsGroupingEnabled; a tap sets FlowLastTappedItem
// and runs FlowItemTappedCommand with the item.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace DLToolkit.Forms.Controls
{
    /// <summary>
    /// Only None is defined here, unlike the library's enum, which also has values that widen the
    /// first, the last or all columns of a row that is not full. The property set from it is never
    /// read in this stub.
    /// </summary>
    public enum FlowColumnExpand { None }

    public class FlowObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>Adds all items with one Reset notification.</summary>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items) Items.Add(item);
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    /// <summary>A group of rows, shown under a header whose BindingContext it is; Key is the source group's Key.</summary>
    public class FlowGroup : List<IList<object>>
    {
        public FlowGroup(object group) { Key = group?.GetType().GetProperty("Key")?.GetValue(group); }
        public object Key { get; }
    }

    public class FlowListView : ListView
    {
        static BindableProperty Create<T>(string name, T value = default, BindingMode mode = BindingMode.OneWay) =>
            BindableProperty.Create(name, typeof(T), typeof(FlowListView), value, mode, propertyChanged: (b, o, n) => ((FlowListView)b).OnFlowPropertyChanged(name, o, n));

        public static readonly BindableProperty FlowItemsSourceProperty = Create<IEnumerable>(nameof(FlowItemsSource));
        public static readonly BindableProperty FlowColumnTemplateProperty = Create<DataTemplate>(nameof(FlowColumnTemplate));
        public static readonly BindableProperty FlowColumnExpandProperty = Create(nameof(FlowColumnExpand), FlowColumnExpand.None);
        public static readonly BindableProperty FlowColumnMinWidthProperty = Create(nameof(FlowColumnMinWidth), 50d);
        public static readonly BindableProperty FlowItemTappedCommandProperty = Create<ICommand>(nameof(FlowItemTappedCommand));
        public static readonly BindableProperty FlowLastTappedItemProperty = Create<object>(nameof(FlowLastTappedItem), null, BindingMode.TwoWay);
        /// <summary>
        /// Stored but never read in this stub, where every row is a horizontal StackLayout. In the
        /// library this property chooses the layout used inside each row.
        /// </summary>
        public static readonly BindableProperty FlowUseAbsoluteLayoutInternallyProperty = Create(nameof(FlowUseAbsoluteLayoutInternally), false);

        public IEnumerable FlowItemsSource { get => (IEnumerable)GetValue(FlowItemsSourceProperty); set => SetValue(FlowItemsSourceProperty, value); }
        public DataTemplate FlowColumnTemplate { get => (DataTemplate)GetValue(FlowColumnTemplateProperty); set => SetValue(FlowColumnTemplateProperty, value); }
        public FlowColumnExpand FlowColumnExpand { get => (FlowColumnExpand)GetValue(FlowColumnExpandProperty); set => SetValue(FlowColumnExpandProperty, value); }
        public double FlowColumnMinWidth { get => (double)GetValue(FlowColumnMinWidthProperty); set => SetValue(FlowColumnMinWidthProperty, value); }
        public ICommand FlowItemTappedCommand { get => (ICommand)GetValue(FlowItemTappedCommandProperty); set => SetValue(FlowItemTappedCommandProperty, value); }
        public object FlowLastTappedItem { get => GetValue(FlowLastTappedItemProperty); set => SetValue(FlowLastTappedItemProperty, value); }
        public bool FlowUseAbsoluteLayoutInternally { get => (bool)GetValue(FlowUseAbsoluteLayoutInternallyProperty); set => SetValue(FlowUseAbsoluteLayoutInternallyProperty, value); }
        public BindingBase FlowGroupDisplayBinding { get => GroupDisplayBinding; set => GroupDisplayBinding = value; }

        readonly List<INotifyCollectionChanged> watched = new List<INotifyCollectionChanged>();
        int columns = 1;

        public FlowListView() : base(ListViewCachingStrategy.RetainElement)
        {
            ItemTemplate = new DataTemplate(() =>
            {
                var row = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };
                row.BindingContextChanged += (s, e) => FillRow(row);
                return new ViewCell { View = row };
            });
        }

        /// <summary>Taps the item as a tap on its column does.</summary>
        public void FlowPerformTap(object item)
        {
            FlowLastTappedItem = item;
            if (FlowItemTappedCommand?.CanExecute(item) == true) FlowItemTappedCommand.Execute(item);
        }

        void FillRow(StackLayout row)
        {
            row.Children.Clear();
            if (!(row.BindingContext is IList<object> items) || FlowColumnTemplate == null) return;
            foreach (var item in items)
            {
                var content = FlowColumnTemplate.CreateContent();
                var view = content as View ?? (content as ViewCell)?.View;
                view.BindingContext = item;
                view.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => FlowPerformTap(item)) });
                row.Children.Add(view);
            }
        }

        void OnFlowPropertyChanged(string name, object oldValue, object newValue)
        {
            if (name == nameof(FlowItemsSource) || name == nameof(FlowColumnMinWidth) || name == nameof(FlowColumnTemplate)) Rebuild();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == IsGroupingEnabledProperty.PropertyName) Rebuild();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (ColumnCount() != columns) Rebuild();
        }

        int ColumnCount() => Width > 0 && FlowColumnMinWidth > 0 ? System.Math.Max(1, (int)(Width / FlowColumnMinWidth)) : 1;

        List<IList<object>> Rows(IEnumerable items) =>
            items.Cast<object>().Select((item, i) => (item, i)).GroupBy(x => x.i / columns).Select(g => (IList<object>)g.Select(x => x.item).ToList()).ToList();

        void Watch(object collection)
        {
            if (collection is INotifyCollectionChanged c) { c.CollectionChanged += OnSourceChanged; watched.Add(c); }
        }

        void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e) => Rebuild();

        /// <summary>Lays the source out anew in rows (and groups of rows), following its changes.</summary>
        void Rebuild()
        {
            foreach (var c in watched) c.CollectionChanged -= OnSourceChanged;
            watched.Clear();
            columns = ColumnCount();
            var source = FlowItemsSource;
            if (source == null) { ItemsSource = null; return; }
            Watch(source);
            if (!IsGroupingEnabled) { ItemsSource = Rows(source); return; }
            var groups = new List<FlowGroup>();
            foreach (var group in source)
            {
                Watch(group);
                var flowGroup = new FlowGroup(group);
                flowGroup.AddRange(Rows((IEnumerable)group));
                groups.Add(flowGroup);
            }
            ItemsSource = groups;
        }
    }
}
