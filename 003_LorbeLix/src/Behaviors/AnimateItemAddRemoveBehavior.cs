/*
 * Animates an ItemsControl's containers when its bound collection changes: added items open their
 * space and fade and grow in, and removed items leave a margin gap on a neighbour that shrinks
 * away. It keeps one ItemSlot per item, in Items order, holding that item's size along
 * Orientation, captured after layout at Loaded priority and again on LayoutUpdated until every
 * slot has a size. Collection change handlers update the slots, queue added slots and removal
 * gaps, and schedule one transition at Send priority that builds a single Storyboard for
 * everything queued. If a change arrives while gaps are still closing, the open remainder is
 * turned back into pending gaps first, so that overlapping changes combine.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LorbeLix.Foundation;
using Microsoft.Xaml.Behaviors;

namespace LorbeLix.Behaviors
{
    /// <summary>
    /// Represents a behavior that animates the addition and removal of items in an <see cref="ItemsControl"/>.
    /// </summary>
    public class AnimateItemAddRemoveBehavior : Behavior<ItemsControl>
    {
        /// <summary>
        /// Sizes at or below this threshold count as unmeasured, and removal gaps this small are
        /// not animated.
        /// </summary>
        private const double _minimumAnimatedSize = 0.01;
        
        /// <summary>
        /// Kept next to _collection so that a new source that does not raise change notifications
        /// still counts as a change and rebuilds the slots.
        /// </summary>
        private object? _itemsSource;
        private INotifyCollectionChanged? _collection;
        private DependencyPropertyDescriptor? _itemsSourcePropertyDescriptor;
        /// <summary>
        /// The two queued dispatcher operations are kept so that a second request is dropped while
        /// one is pending and both can be aborted on detach.
        /// </summary>
        private DispatcherOperation? _captureSizesOperation;
        private DispatcherOperation? _transitionOperation;
        /// <summary>
        /// True while OnLayoutUpdatedForSizes is subscribed, which prevents a double subscription.
        /// </summary>
        private bool _watchingLayoutForSizes;
        private bool _usageVerified;
        /// <summary>
        /// Parallel to AssociatedObject.Items: slot i describes the item at index i, so every
        /// collection change must be mirrored here at the same indices.
        /// </summary>
        private readonly List<ItemSlot> _itemSlots = new();
        /// <summary>
        /// A subset of _itemSlots whose containers still need their appearance animation, matched
        /// by reference.
        /// </summary>
        private readonly List<ItemSlot> _pendingAddedSlots = new();
        /// <summary>
        /// Gaps waiting for the next transition, each indexed by the current position of the item
        /// that follows it.
        /// </summary>
        private readonly List<RemovalGap> _pendingRemovalGaps = new();
        /// <summary>
        /// Gaps whose margin animation is running, with the index, target and side that let a later
        /// change recover what is still open.
        /// </summary>
        private readonly List<ActiveRemovalGap> _activeRemovalGaps = new();
        /// <summary>
        /// Incremented whenever active gaps are harvested, cancelled or replaced, so that the
        /// Completed handler of an older storyboard leaves newer active gaps alone.
        /// </summary>
        private int _removalAnimationGeneration;

        /// <summary>
        /// Gets or sets the duration of the animation.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Gets or sets the easing function used for settling removal animations.
        /// </summary>
        public PowerEase EasingFunction { get; set; } = null!;

        /// <summary>
        /// Gets or sets the layout orientation for size and animation calculations.
        /// </summary>
        public Orientation Orientation { get; init; }

        /// <summary>
        /// Starts each built storyboard, by default with Begin; being init-only and internal, it
        /// can only be replaced when the behavior is created.
        /// </summary>
        internal Action<Storyboard> StartStoryboard { get; init; } = static storyboard => storyboard.Begin();

        /// <inheritdoc />
        protected override void OnAttached()
        {
            base.OnAttached();

            // ItemsControl has no ItemsSource change event, so the property descriptor's
            // value-changed callback is used to notice a new source.
            _itemsSourcePropertyDescriptor = DependencyPropertyDescriptor
                .FromProperty(ItemsControl.ItemsSourceProperty, typeof(ItemsControl));
            _itemsSourcePropertyDescriptor?.AddValueChanged(
                AssociatedObject,
                OnItemsSourceChanged);

            AssociatedObject.Loaded += OnAssociatedObjectLoaded;
            AssociatedObject.ItemContainerGenerator.StatusChanged += OnGeneratorStatusChanged;

            // ItemsSource may already be set when the behavior attaches, so the connection is made
            // here rather than waiting for a change.
            TryConnectToCollection();
        }

        /// <inheritdoc />
        protected override void OnDetaching()
        {
            _itemsSourcePropertyDescriptor?.RemoveValueChanged(
                AssociatedObject,
                OnItemsSourceChanged);

            if (_collection != null)
            {
                _collection.CollectionChanged -= OnCollectionChanged;
            }

            AssociatedObject.Loaded -= OnAssociatedObjectLoaded;
            AssociatedObject.ItemContainerGenerator.StatusChanged -= OnGeneratorStatusChanged;
            // Queued captures and transitions use AssociatedObject, so they are aborted before the
            // base class detaches it.
            _captureSizesOperation?.Abort();
            _transitionOperation?.Abort();
            StopWatchingLayoutForSizes();
            // Stops running margin animations, so the containers fall back to their base margins.
            CancelRemovalAnimations();

            base.OnDetaching();
        }

        private void OnItemsSourceChanged(object? sender, EventArgs e)
        {
            TryConnectToCollection();
        }

        private void OnAssociatedObjectLoaded(object? sender, RoutedEventArgs e)
        {
            // Runs on Loaded because the items host panel exists only once the template has been
            // applied.
            VerifyUsageRequirements();
            TryConnectToCollection();
            // Slots are resized before capture because items may have been added while the control
            // was not loaded.
            SynchronizeSizeSlots();
            ScheduleSizeCapture();
        }

        private void VerifyUsageRequirements()
        {
            if (_usageVerified)
            {
                return;
            }

            // Only the panel that hosts the items matters; other panels inside the template are
            // ignored.
            var panel = AssociatedObject
                .Descendants<Panel>()
                .FirstOrDefault(panel => panel.IsItemsHost);
            // Virtualization is in effect only when the host is a VirtualizingPanel and the
            // attached flag on the ItemsControl is true.
            var isVirtualizing = panel is VirtualizingPanel
                && VirtualizingPanel.GetIsVirtualizing(AssociatedObject);
            Checker.ShouldBe(!isVirtualizing);

            if (isVirtualizing)
            {
                // Slot indices are looked up with ContainerFromIndex, which returns no container
                // for items that virtualization has not realized, so virtualization is switched
                // off.
                VirtualizingPanel.SetIsVirtualizing(AssociatedObject, false);
            }

            // The check runs once per behavior instance, even though Loaded can fire again.
            _usageVerified = true;
        }

        private void OnGeneratorStatusChanged(object? sender, EventArgs e)
        {
            // Newly generated containers can now be measured and animated, so both a size capture
            // and a transition are queued.
            if (AssociatedObject.ItemContainerGenerator.Status
                == GeneratorStatus.ContainersGenerated)
            {
                ScheduleSizeCapture();
                ScheduleTransition();
            }
        }

        private void TryConnectToCollection()
        {
            var itemsSource = AssociatedObject.ItemsSource;
            var collection = itemsSource as INotifyCollectionChanged;
            // Loaded and source changes both call this method, so unchanged references return
            // early to keep the captured sizes.
            if (_itemsSource == itemsSource && _collection == collection)
            {
                return;
            }

            if (_collection != null)
            {
                _collection.CollectionChanged -= OnCollectionChanged;
            }

            _itemsSource = itemsSource;
            _collection = collection;

            if (_collection != null)
            {
                _collection.CollectionChanged += OnCollectionChanged;
            }

            // The old slot indices mean nothing for the new source, so running gaps are dropped
            // and every slot starts unmeasured.
            CancelRemovalAnimations();
            ReinitializeSizeSlots();
            ScheduleSizeCapture();
        }

        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewItems != null)
                    {
                        HandleItemsAdded(e.NewStartingIndex, e.NewItems.Count);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems != null)
                    {
                        HandleItemsRemoved(e.OldStartingIndex, e.OldItems.Count);
                    }
                    break;
                // Only NewItems is required; a missing OldItems counts as zero replaced items.
                case NotifyCollectionChangedAction.Replace:
                    if (e.NewItems != null)
                    {
                        HandleItemsReplaced(
                            e.OldStartingIndex,
                            e.OldItems?.Count ?? 0,
                            e.NewItems.Count);
                    }
                    break;
                case NotifyCollectionChangedAction.Move:
                    if (e.OldItems != null)
                    {
                        HandleItemsMoved(e.OldStartingIndex, e.NewStartingIndex, e.OldItems.Count);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    HandleItemsReset();
                    break;
            }
        }

        /// <summary>
        /// A count of zero does nothing; an index outside the slot list resets all tracking rather
        /// than leaving slots misaligned.
        /// </summary>
        private void HandleItemsAdded(int startIndex, int count)
        {
            if (count <= 0)
            {
                return;
            }

            // Example: Items.Count is 7 after 2 items are appended with index -1, so the slots are
            // inserted at 5.
            startIndex = NormalizeInsertionIndex(startIndex, count);
            if (startIndex < 0 || startIndex > _itemSlots.Count)
            {
                ResetSizeTracking();
                return;
            }

            // Running gaps are turned back into pending gaps before the shift, so their indices
            // move with the inserted items.
            HarvestActiveRemovalAnimations();
            ShiftRemovalGapsForInsertion(startIndex, count);
            var addedSlots = CreateUnmeasuredSlots(count);
            _itemSlots.InsertRange(startIndex, addedSlots);
            _pendingAddedSlots.AddRange(addedSlots);
            // The transition runs at Send priority, ahead of the Loaded-priority capture, so new
            // slots are still unmeasured when they animate.
            ScheduleTransition();
            ScheduleSizeCapture();
        }

        /// <summary>
        /// An invalid range resets tracking; otherwise the measured sizes of the removed slots add
        /// up to one gap at startIndex.
        /// </summary>
        private void HandleItemsRemoved(int startIndex, int count)
        {
            if (count <= 0 || startIndex < 0 || startIndex + count > _itemSlots.Count)
            {
                ResetSizeTracking();
                return;
            }

            HarvestActiveRemovalAnimations();
            // Gaps are shifted before RemoveRange, while startIndex and count still describe the
            // removed range.
            ShiftRemovalGapsForRemoval(startIndex, count);

            var removedSize = 0.0;
            for (var i = startIndex; i < startIndex + count; i++)
            {
                var slot = _itemSlots[i];
                // Slots still waiting to appear never took visible space, so only measured slots
                // that already appeared add to the gap; example: slots of 30 and 20 removed give a
                // gap of 50.
                if (!_pendingAddedSlots.Contains(slot) && IsMeasured(slot.Size))
                {
                    removedSize += slot.Size;
                }
                // Removed slots are dropped from the pending list so the transition does not look
                // for a container they no longer have.
                _pendingAddedSlots.Remove(slot);
            }

            _itemSlots.RemoveRange(startIndex, count);
            // startIndex is now the index of the item after the removed range, so the gap opens on
            // that item's leading side, or on the last item's trailing side if nothing follows.
            AddPendingRemovalGap(startIndex, removedSize);
            ScheduleTransition();
        }

        /// <summary>
        /// Treated as a removal followed by an insertion at the same index, so the gap of the old
        /// items lands before the first new item while the new items grow in.
        /// </summary>
        private void HandleItemsReplaced(int startIndex, int oldCount, int newCount)
        {
            if (startIndex < 0 || oldCount < 0 || startIndex + oldCount > _itemSlots.Count)
            {
                ResetSizeTracking();
                return;
            }

            HarvestActiveRemovalAnimations();
            ShiftRemovalGapsForRemoval(startIndex, oldCount);

            var removedSize = 0.0;
            for (var i = startIndex; i < startIndex + oldCount; i++)
            {
                var slot = _itemSlots[i];
                if (!_pendingAddedSlots.Contains(slot) && IsMeasured(slot.Size))
                {
                    removedSize += slot.Size;
                }
                _pendingAddedSlots.Remove(slot);
            }

            _itemSlots.RemoveRange(startIndex, oldCount);
            // Shifted after RemoveRange so a gap at startIndex moves past the new items, not into
            // them.
            ShiftRemovalGapsForInsertion(startIndex, newCount);

            var addedSlots = CreateUnmeasuredSlots(newCount);
            _itemSlots.InsertRange(startIndex, addedSlots);
            _pendingAddedSlots.AddRange(addedSlots);

            AddPendingRemovalGap(startIndex, removedSize);
            ScheduleTransition();
            ScheduleSizeCapture();
        }

        /// <summary>
        /// Moves change neither the total size nor the gaps; the same slot objects, with any
        /// pending-add state, are reinserted at the new index.
        /// </summary>
        private void HandleItemsMoved(int oldIndex, int newIndex, int count)
        {
            HarvestActiveRemovalAnimations();

            if (count <= 0 || oldIndex < 0 || newIndex < 0 || oldIndex + count > _itemSlots.Count)
            {
                ResetSizeTracking();
                return;
            }

            var slots = _itemSlots.GetRange(oldIndex, count);
            _itemSlots.RemoveRange(oldIndex, count);

            // newIndex is checked against the list after the moved slots are taken out, because
            // that is the list InsertRange works on.
            if (newIndex > _itemSlots.Count)
            {
                ResetSizeTracking();
                return;
            }

            _itemSlots.InsertRange(newIndex, slots);
            ScheduleTransition();
        }

        /// <summary>
        /// When items remain after a reset, what changed is unknown, so tracking is rebuilt without
        /// animation.
        /// </summary>
        private void HandleItemsReset()
        {
            if (AssociatedObject.Items.Count != 0)
            {
                CancelRemovalAnimations();
                ReinitializeSizeSlots();
                ScheduleSizeCapture();
                return;
            }

            // A reset to empty is treated as a clear: harvesting first turns the open part of
            // running gaps into pending gaps.
            HarvestActiveRemovalAnimations();

            var removedSize = 0.0;
            // Unlike a plain removal, measured slots count here even if they are still pending.
            foreach (var slot in _itemSlots)
            {
                if (IsMeasured(slot.Size))
                {
                    removedSize += slot.Size;
                }
            }

            foreach (var removalGap in _pendingRemovalGaps)
            {
                removedSize += removalGap.Size;
            }

            _pendingRemovalGaps.Clear();
            ReinitializeSizeSlots();
            // The combined size becomes one gap at index 0; with no items left, the transition
            // puts it on the ItemsControl's own trailing margin.
            AddPendingRemovalGap(0, removedSize);
            ScheduleTransition();
        }

        private int NormalizeInsertionIndex(int startIndex, int count)
        {
            if (startIndex >= 0)
            {
                return startIndex;
            }

            // An index of -1 has special meaning: the items were appended to the collection.
            var inferredIndex = AssociatedObject.Items.Count - count;
            // Example: 3 items appended to give Items.Count 8 start at index 5; a negative result
            // gives -1, which the caller treats as invalid.
            return inferredIndex < 0 ? -1 : inferredIndex;
        }

        private static List<ItemSlot> CreateUnmeasuredSlots(int count)
        {
            var slots = new List<ItemSlot>(count);
            for (var i = 0; i < count; i++)
            {
                slots.Add(new ItemSlot());
            }

            return slots;
        }

        private void SynchronizeSizeSlots()
        {
            // Equal counts keep the existing slots and their captured sizes.
            if (_itemSlots.Count == AssociatedObject.Items.Count)
            {
                return;
            }

            // The collection may have been attached to an already populated ItemsControl.
            // Since the actual addition indices are unknown here, the slots are recreated
            // for the currently populated items.
            ReinitializeSizeSlots();
        }

        /// <summary>
        /// All slots become unmeasured and pending additions are dropped; pending gaps are kept, so
        /// callers that need them cleared cancel removal animations first.
        /// </summary>
        private void ReinitializeSizeSlots()
        {
            _itemSlots.Clear();
            _itemSlots.AddRange(CreateUnmeasuredSlots(AssociatedObject.Items.Count));
            _pendingAddedSlots.Clear();
        }

        private void ResetSizeTracking()
        {
            CancelRemovalAnimations();
            ReinitializeSizeSlots();
            ScheduleSizeCapture();
        }

        private void ScheduleSizeCapture()
        {
            // Only one capture is queued at a time; Loaded priority runs after the Render-priority
            // layout pass, when ActualWidth and ActualHeight are set.
            if (_captureSizesOperation?.Status == DispatcherOperationStatus.Pending)
            {
                return;
            }

            _captureSizesOperation = AssociatedObject.Dispatcher.BeginInvoke(
                CaptureUnmeasuredItemSizes,
                DispatcherPriority.Loaded);
        }

        private void CaptureUnmeasuredItemSizes()
        {
            _captureSizesOperation = null;

            // Items can change outside the handlers, for example before the control loads, so the
            // slots are matched to Items first.
            if (_itemSlots.Count != AssociatedObject.Items.Count)
            {
                SynchronizeSizeSlots();
            }

            var hasUnmeasuredItem = false;
            // A captured size stays fixed until the slots are rebuilt, even if the container later
            // changes size.
            for (var i = 0; i < _itemSlots.Count; i++)
            {
                if (IsMeasured(_itemSlots[i].Size))
                {
                    continue;
                }

                if (AssociatedObject.ItemContainerGenerator.ContainerFromIndex(i)
                    is FrameworkElement container)
                {
                    // ActualWidth and ActualHeight exclude the container's own margin, so a gap
                    // covers the item's laid-out size only.
                    var size = Orientation == Orientation.Horizontal
                        ? container.ActualWidth
                        : container.ActualHeight;
                    if (IsMeasured(size))
                    {
                        _itemSlots[i].Size = size;
                        continue;
                    }
                }

                // An item with no container or with a size of zero or less keeps the layout watch
                // running.
                hasUnmeasuredItem = true;
            }

            // The capture repeats on every LayoutUpdated until all slots are measured, then
            // unsubscribes.
            if (hasUnmeasuredItem)
            {
                StartWatchingLayoutForSizes();
            }
            else
            {
                StopWatchingLayoutForSizes();
            }
        }

        private void StartWatchingLayoutForSizes()
        {
            if (_watchingLayoutForSizes)
            {
                return;
            }

            _watchingLayoutForSizes = true;
            AssociatedObject.LayoutUpdated += OnLayoutUpdatedForSizes;
        }

        private void StopWatchingLayoutForSizes()
        {
            if (!_watchingLayoutForSizes)
            {
                return;
            }

            _watchingLayoutForSizes = false;
            AssociatedObject.LayoutUpdated -= OnLayoutUpdatedForSizes;
        }

        private void OnLayoutUpdatedForSizes(object? sender, EventArgs e)
        {
            CaptureUnmeasuredItemSizes();
        }

        private static bool IsMeasured(double size)
        {
            // NaN, infinities and anything up to the 0.01 threshold count as unmeasured; example:
            // a collapsed container with ActualHeight 0.
            return double.IsFinite(size) && size > _minimumAnimatedSize;
        }

        private void AddAppearanceAnimations(
            Storyboard storyboard,
            FrameworkElement container,
            int visualDelayMs)
        {
            // IsValueSet is true when a local value, style, template or other source supplies the
            // base value; this method then assigns these three properties locally, replacing such
            // values.
            Checker.ShouldBe(!IsValueSet(container, UIElement.OpacityProperty));
            Checker.ShouldBe(!IsValueSet(container, UIElement.RenderTransformProperty));
            Checker.ShouldBe(!IsValueSet(container, FrameworkElement.LayoutTransformProperty));

            // Prepare initial explicitly-set values
            container.Opacity = 0;
            // Fresh, unfrozen ScaleTransform instances give the storyboard property paths
            // something to animate.
            container.RenderTransform = new ScaleTransform();
            container.LayoutTransform = new ScaleTransform();
            // Centring the origin makes the render scale grow from the middle of the container.
            container.RenderTransformOrigin = new Point(0.5, 0.5);

            // Opacity animates from the local 0 to 1 over the last 70% of Duration plus the
            // stagger; example: Duration 300 ms and a 50 ms delay start the fade at 140 ms and end
            // it at 350 ms.
            var opacityAnimation = new DoubleAnimation
            {
                To = 1,
                Duration = Duration * 0.7,
                BeginTime = (Duration * 0.3) + TimeSpan.FromMilliseconds(visualDelayMs),
            };
            Storyboard.SetTarget(opacityAnimation, container);
            Storyboard.SetTargetProperty(
                opacityAnimation,
                new PropertyPath(UIElement.OpacityProperty));
            storyboard.Children.Add(opacityAnimation);

            // The layout scale runs along the stacking axis, so the item's space in the panel
            // opens; the render scale runs across it, so the content grows without moving layout.
            var layoutPath = Orientation == Orientation.Vertical
                ? "LayoutTransform.ScaleY"
                : "LayoutTransform.ScaleX";
            var renderPath = Orientation == Orientation.Vertical
                ? "RenderTransform.ScaleX"
                : "RenderTransform.ScaleY";

            // No To is set, so the scale animates from 0 to the transform's base value of 1; it
            // starts at zero for every item, so all added space opens at once.
            var layoutScaleAnimation = new DoubleAnimation
            {
                From = 0,
                Duration = Duration,
                BeginTime = TimeSpan.Zero,
                EasingFunction = EasingFunction
            };
            Storyboard.SetTarget(layoutScaleAnimation, container);
            Storyboard.SetTargetProperty(
                layoutScaleAnimation,
                new PropertyPath(layoutPath));
            storyboard.Children.Add(layoutScaleAnimation);

            // Unlike the layout scale, the render scale waits for the stagger delay, so items
            // visibly grow one after another.
            var renderScaleAnimation = new DoubleAnimation
            {
                From = 0,
                Duration = Duration,
                BeginTime = TimeSpan.FromMilliseconds(visualDelayMs),
                EasingFunction = EasingFunction
            };
            Storyboard.SetTarget(renderScaleAnimation, container);
            Storyboard.SetTargetProperty(
                renderScaleAnimation,
                new PropertyPath(renderPath));
            storyboard.Children.Add(renderScaleAnimation);
        }

        private static bool IsValueSet(DependencyObject target, DependencyProperty property) =>
            DependencyPropertyHelper.GetValueSource(target, property).BaseValueSource != BaseValueSource.Default;

        /// <summary>
        /// Gaps at or after the insertion point move past the new items; example: inserting 3 at
        /// index 2 moves a gap at 2 to 5 and leaves a gap at 1 alone.
        /// </summary>
        private void ShiftRemovalGapsForInsertion(int startIndex, int count)
        {
            foreach (var removalGap in _pendingRemovalGaps)
            {
                if (removalGap.Index >= startIndex)
                {
                    removalGap.Index += count;
                }
            }
        }

        /// <summary>
        /// Example: removing 2 items at index 3 moves a gap at 6 to 4 and a gap at 4 to 3, and
        /// leaves gaps at 3 or below alone.
        /// </summary>
        private void ShiftRemovalGapsForRemoval(int startIndex, int count)
        {
            var endIndex = startIndex + count;
            foreach (var removalGap in _pendingRemovalGaps)
            {
                if (removalGap.Index >= endIndex)
                {
                    removalGap.Index -= count;
                }
                else if (removalGap.Index > startIndex)
                {
                    removalGap.Index = startIndex;
                }
            }
        }

        /// <summary>
        /// Gaps no larger than the threshold are dropped, and a gap at an index already pending
        /// grows by the new size; example: removals of 40 and then 25 at index 2 before a
        /// transition give one gap of 65.
        /// </summary>
        private void AddPendingRemovalGap(int index, double size)
        {
            if (!IsMeasured(size))
            {
                return;
            }

            var existingGap = _pendingRemovalGaps.Find(gap => gap.Index == index);
            if (existingGap != null)
            {
                existingGap.Size += size;
                return;
            }

            _pendingRemovalGaps.Add(new RemovalGap(index, size));
        }

        private void ScheduleTransition()
        {
            // Nothing is queued when there is no pending work or a transition is already waiting;
            // that one picks up everything queued until it runs.
            if ((_pendingRemovalGaps.Count == 0 && _pendingAddedSlots.Count == 0)
                || _transitionOperation?.Status == DispatcherOperationStatus.Pending)
            {
                return;
            }

            // Send priority runs before the Render-priority layout pass, so the gap margins are
            // set up before the removed items' space disappears from view.
            _transitionOperation = AssociatedObject.Dispatcher.BeginInvoke(
                AnimatePendingTransition,
                DispatcherPriority.Send);
        }

        private void AnimatePendingTransition()
        {
            _transitionOperation = null;

            if (_pendingRemovalGaps.Count == 0 && _pendingAddedSlots.Count == 0)
            {
                return;
            }

            var storyboard = new Storyboard();
            // Each added container starts 50 ms after the previous one, in the order the items
            // were queued; example: three items get 0, 50 and 100 ms.
            var addedItemDelayMs = 0;
            foreach (var addedSlot in _pendingAddedSlots)
            {
                var addedItemIndex = _itemSlots.IndexOf(addedSlot);
                if (addedItemIndex < 0)
                {
                    continue;
                }

                // A slot with no container is skipped and, after the Clear below, never gets an
                // appearance animation.
                if (AssociatedObject.ItemContainerGenerator.ContainerFromIndex(addedItemIndex)
                    is not FrameworkElement container)
                {
                    continue;
                }

                AddAppearanceAnimations(storyboard, container, addedItemDelayMs);
                addedItemDelayMs += 50;
            }
            _pendingAddedSlots.Clear();

            var targetAnimations = new Dictionary<FrameworkElement, TargetMarginAnimation>();
            var newActiveRemovalGaps = new List<ActiveRemovalGap>();
            foreach (var removalGap in _pendingRemovalGaps)
            {
                FrameworkElement target;
                GapSide side;
                // The gap goes on the ItemsControl itself when no items remain, on the leading
                // side of the item now at the gap's index, or on the trailing side of the last
                // item when the gap is past the end; example: 4 items and a gap at 4 use item 3's
                // trailing side.
                if (AssociatedObject.Items.Count == 0)
                {
                    target = AssociatedObject;
                    side = GapSide.Trailing;
                }
                else
                {
                    var hasFollowingItem = removalGap.Index < AssociatedObject.Items.Count;
                    var targetIndex = hasFollowingItem
                        ? removalGap.Index
                        : AssociatedObject.Items.Count - 1;
                    if (AssociatedObject.ItemContainerGenerator.ContainerFromIndex(targetIndex)
                        is not FrameworkElement container)
                    {
                        // A gap whose target has no container is dropped without animating.
                        continue;
                    }

                    target = container;
                    side = hasFollowingItem ? GapSide.Leading : GapSide.Trailing;
                }

                // Gaps that share a target combine into one ThicknessAnimation; the base value is
                // read without any running animation, so a margin in mid-animation is not taken as
                // the base.
                if (!targetAnimations.TryGetValue(target, out var targetAnimation))
                {
                    var baseMargin = (Thickness)target.GetAnimationBaseValue(
                        FrameworkElement.MarginProperty);
                    targetAnimation = new TargetMarginAnimation(baseMargin, baseMargin);
                    targetAnimations.Add(target, targetAnimation);
                }

                // Example: vertical orientation, a base Top of 5 and a leading gap of 40 give an
                // expanded Top of 45, which animates back to 5.
                targetAnimation.ExpandedMargin = AddToMargin(
                    targetAnimation.ExpandedMargin,
                    side,
                    removalGap.Size);
                newActiveRemovalGaps.Add(new ActiveRemovalGap(removalGap.Index, target, side));

            }

            _pendingRemovalGaps.Clear();

            // The generation is captured before the storyboard starts, so its Completed handler
            // can tell whether a later change has taken over the active gaps.
            var removalGeneration = ++_removalAnimationGeneration;
            _activeRemovalGaps.AddRange(newActiveRemovalGaps);
            foreach (var (target, targetAnimation) in targetAnimations)
            {
                var marginAnimation = new ThicknessAnimation
                {
                    From = targetAnimation.ExpandedMargin,
                    To = targetAnimation.BaseMargin,
                    Duration = Duration,
                    EasingFunction = EasingFunction,
                    FillBehavior = FillBehavior.Stop
                };
                Storyboard.SetTarget(marginAnimation, target);
                Storyboard.SetTargetProperty(
                    marginAnimation,
                    new PropertyPath(FrameworkElement.MarginProperty));
                storyboard.Children.Add(marginAnimation);
            }

            // Clears the active gaps once the margins have closed, unless a harvest, cancel or
            // later transition has changed the generation.
            storyboard.Completed += (_, _) =>
            {
                if (removalGeneration == _removalAnimationGeneration)
                {
                    _activeRemovalGaps.Clear();
                }
            };

            // A storyboard with no children is not started, so its Completed handler never runs.
            if (storyboard.Children.Count > 0)
            {
                StartStoryboard(storyboard);
            }
        }

        /// <summary>
        /// Turns the still-open part of each running margin animation back into a pending gap at
        /// its recorded index, then stops those animations.
        /// </summary>
        private void HarvestActiveRemovalAnimations()
        {
            if (_activeRemovalGaps.Count == 0)
            {
                return;
            }

            var targets = new Dictionary<FrameworkElement, (Thickness Margin, Thickness BaseMargin)>();
            var harvestedSides = new HashSet<(FrameworkElement, GapSide)>();
            foreach (var activeGap in _activeRemovalGaps)
            {
                if (!targets.TryGetValue(activeGap.Target, out var margins))
                {
                    // The current animated margin and the unanimated base margin are read once per
                    // target, before any animation on it is stopped.
                    margins = (
                        activeGap.Target.Margin,
                        (Thickness)activeGap.Target.GetAnimationBaseValue(
                            FrameworkElement.MarginProperty));
                    targets.Add(activeGap.Target, margins);
                }

                // Gaps that share a target and side were combined into one margin, so that
                // margin is read back only once.
                if (!harvestedSides.Add((activeGap.Target, activeGap.Side)))
                {
                    continue;
                }

                // Example: a Top gap of 60 over a base Top of 5, now at 35, leaves 30 to add back
                // as a pending gap.
                var remainingSize = GetMarginDifference(
                    margins.Margin,
                    margins.BaseMargin,
                    activeGap.Side);
                AddPendingRemovalGap(activeGap.Index, remainingSize);
            }

            foreach (var target in targets.Keys)
            {
                // Clearing the animation returns the margin to its base value; the open part now
                // lives on in the pending gap, which the next transition animates again.
                target.BeginAnimation(FrameworkElement.MarginProperty, animation: null);
            }

            _activeRemovalGaps.Clear();
            // Bumping the generation stops the Completed handler of the storyboard just stopped
            // from clearing newer active gaps.
            _removalAnimationGeneration++;
        }
        
        /// <summary>
        /// Unlike harvesting, the open gaps and all queued additions are discarded, so their space
        /// closes at once without animation.
        /// </summary>
        private void CancelRemovalAnimations()
        {
            _transitionOperation?.Abort();
            _transitionOperation = null;

            foreach (var target in GetActiveRemovalTargets())
            {
                target.BeginAnimation(FrameworkElement.MarginProperty, animation: null);
            }

            _pendingRemovalGaps.Clear();
            _pendingAddedSlots.Clear();
            _activeRemovalGaps.Clear();
            _removalAnimationGeneration++;
        }

        private HashSet<FrameworkElement> GetActiveRemovalTargets()
        {
            var targets = new HashSet<FrameworkElement>();
            foreach (var activeGap in _activeRemovalGaps)
            {
                targets.Add(activeGap.Target);
            }

            return targets;
        }

        /// <summary>
        /// Leading is Left or Top and trailing is Right or Bottom, depending on Orientation; the
        /// size is added to that one side.
        /// </summary>
        private Thickness AddToMargin(
            Thickness margin,
            GapSide side,
            double size)
        {
            if (Orientation == Orientation.Horizontal)
            {
                return side == GapSide.Leading
                    ? new Thickness(margin.Left + size, margin.Top, margin.Right, margin.Bottom)
                    : new Thickness(margin.Left, margin.Top, margin.Right + size, margin.Bottom);
            }

            return side == GapSide.Leading
                ? new Thickness(margin.Left, margin.Top + size, margin.Right, margin.Bottom)
                : new Thickness(margin.Left, margin.Top, margin.Right, margin.Bottom + size);
        }

        /// <summary>
        /// Reads the same side that AddToMargin grew; a negative difference is treated as nothing
        /// left open.
        /// </summary>
        private double GetMarginDifference(
            Thickness current,
            Thickness baseMargin,
            GapSide side)
        {
            var difference = Orientation == Orientation.Horizontal
                ? side == GapSide.Leading
                    ? current.Left - baseMargin.Left
                    : current.Right - baseMargin.Right
                : side == GapSide.Leading
                    ? current.Top - baseMargin.Top
                    : current.Bottom - baseMargin.Bottom;

            return Math.Max(0, difference);
        }

        /// <summary>
        /// Which side of the target the gap's space is added to: before it or after it along the
        /// orientation.
        /// </summary>
        private enum GapSide
        {
            Leading,
            Trailing
        }

        /// <summary>
        /// Mutable because pending gaps shift index when items are inserted or removed, and grow
        /// when gaps at the same index merge.
        /// </summary>
        private sealed class RemovalGap
        {
            public RemovalGap(
                int index,
                double size)
            {
                Index = index;
                Size = size;
            }

            public int Index { get; set; }
            public double Size { get; set; }
        }

        /// <summary>
        /// Holds the item index the gap had when its animation started, the element whose margin
        /// carries it, and the side used.
        /// </summary>
        private sealed record ActiveRemovalGap(
            int Index,
            FrameworkElement Target,
            GapSide Side);

        /// <summary>
        /// A class rather than a struct, because the pending-add list finds slots by reference,
        /// even after moves.
        /// </summary>
        private sealed class ItemSlot
        {
            /// <summary>
            /// Gets or sets the captured item size or NaN when the layout size is not yet available.
            /// </summary>
            public double Size { get; set; } = double.NaN;
        }

        /// <summary>
        /// Holds, for one target, the margin to return to and the expanded margin built up from
        /// every gap that lands on that target.
        /// </summary>
        private sealed class TargetMarginAnimation
        {
            public TargetMarginAnimation(
                Thickness baseMargin,
                Thickness expandedMargin)
            {
                BaseMargin = baseMargin;
                ExpandedMargin = expandedMargin;
            }

            public Thickness BaseMargin { get; }
            public Thickness ExpandedMargin { get; set; }
        }
    }
}
