/*
 * Attached properties that reorder a Panel's children to follow a separate list of keys: each
 * child tagged with CategoryKey is placed by where its key's text appears in OrderSource. Untagged
 * children keep their original order ahead of the tagged ones. Setting OrderSource subscribes to
 * the list's change notifications so later edits rerun the reordering, and the one handler per
 * panel is held in a weak table so it can be unhooked when the source is replaced.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace SwitchBotWin.Helpers
{
    /// <summary>
    /// ItemsControl の Items 順序を別のコレクション（ViewModel の CategoryOrder）に
    /// 基づいて ItemsControl 側で再配列する添付プロパティ。
    /// CategoryKey 添付プロパティを持つ要素を並べ替え、持たない要素は末尾に残します。
    /// </summary>
    public static class CategoryOrderBehavior
    {
        public static readonly DependencyProperty CategoryKeyProperty =
            DependencyProperty.RegisterAttached(
                "CategoryKey",
                typeof(string),
                typeof(CategoryOrderBehavior),
                new PropertyMetadata(null));

        public static string GetCategoryKey(DependencyObject obj) =>
            (string)obj.GetValue(CategoryKeyProperty);

        public static void SetCategoryKey(DependencyObject obj, string value) =>
            obj.SetValue(CategoryKeyProperty, value);

        public static readonly DependencyProperty OrderSourceProperty =
            DependencyProperty.RegisterAttached(
                "OrderSource",
                typeof(IEnumerable),
                typeof(CategoryOrderBehavior),
                new PropertyMetadata(null, OnOrderSourceChanged));

        public static IEnumerable GetOrderSource(DependencyObject obj) =>
            (IEnumerable)obj.GetValue(OrderSourceProperty);

        public static void SetOrderSource(DependencyObject obj, IEnumerable value) =>
            obj.SetValue(OrderSourceProperty, value);

        private static readonly ConditionalWeakTable<Panel, NotifyCollectionChangedEventHandler> OrderHandlers = new();

        private static void OnOrderSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Panel panel) return;

            // GetValue creates the handler on first use and returns the same delegate afterwards,
            // which is what lets the -= on the old source remove the earlier subscription.
            var handler = OrderHandlers.GetValue(panel, p => (_, _) => ApplyOrder(p));
            if (e.OldValue is INotifyCollectionChanged oldNotify)
                oldNotify.CollectionChanged -= handler;
            if (e.NewValue is INotifyCollectionChanged newNotify)
                newNotify.CollectionChanged += handler;

            // Reorders at once so a new source takes effect without waiting for a collection
            // change.
            ApplyOrder(panel);
        }

        /// <summary>
        /// panel の子要素を OrderSource に従って並べ替える。
        /// CategoryKey が OrderSource に無い要素は末尾に残す。
        /// </summary>
        public static void ApplyOrder(Panel panel)
        {
            var orderSource = GetOrderSource(panel);
            if (orderSource is null) return;

            // Keys are matched against each source item's ToString text, so that text must equal
            // the CategoryKey exactly.
            var orderList = orderSource.Cast<object>().Select(o => o.ToString()!).ToList();
            // An empty source leaves the children untouched.
            if (!orderList.Any()) return;

            var ordered = panel.Children.Cast<UIElement>()
                .Select(c => new { Element = c, Key = GetCategoryKey(c) })
                .Where(x => !string.IsNullOrEmpty(x.Key))
                .ToList();

            if (!ordered.Any()) return;

            // Tagged children are removed and re-added at the end, so untagged ones end up first
            // in their original order.
            foreach (var item in ordered)
                panel.Children.Remove(item.Element);

            foreach (var item in ordered.OrderBy(x =>
            {
                // Keys missing from the list sort as int.MaxValue and land last; OrderBy is
                // stable, so ties keep their relative order. Example: list [B, A] and children A,
                // X (untagged), B, C (unlisted key) become X, B, A, C.
                var idx = orderList.IndexOf(x.Key);
                return idx < 0 ? int.MaxValue : idx;
            }))
                panel.Children.Add(item.Element);
        }
    }
}
