/*
 * Animates a ListBox's items as its bound collection changes. The ListBox shows a private copy of
 * the source, and each change to the source is queued and replayed onto that copy one item at a
 * time. Additions are inserted and their height grown from zero; removals are shrunk to zero
 * height and only then taken out of the copy. A change that arrives while an animation runs waits
 * in a first-in, first-out queue. Each animation's Completed handler drives the next item or, once
 * the current change is used up, the next queued change, with the queue, the current change, two
 * busy flags and a remembered selection shared as instance state.
 */
using TORBETOR.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Media.Animation;

namespace TORBETOR.Controls.Behaviors
{
    // Creates a fluid animation when adding and removing items to an collection
    public class FluidListBoxBehavior : Behavior<ListBox>
    {
        #region Properties

        /// <summary>
        /// The callback takes over the ListBox's own ItemsSource: it subscribes to the given
        /// collection and hands the ListBox a copy, so the value must be an IList that raises
        /// CollectionChanged, or null.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable),
            typeof(FluidListBoxBehavior), new UIPropertyMetadata(null, ItemsSourceChanged));

        /// <summary>
        /// Full length of one item animation, 200 ms by default; changing it rebuilds both
        /// animations, because each animation copies the duration when it is created.
        /// </summary>
        public static readonly DependencyProperty AnimationDurationProperty =
            DependencyProperty.Register("AnimationDuration", typeof(TimeSpan),
            typeof(FluidListBoxBehavior), new UIPropertyMetadata(TimeSpan.FromMilliseconds(200), AnimationDurationChanged));

        /// <summary>
        /// When false, each item animation is cut to 1 ms rather than skipped, so the same
        /// Completed chain still drives the queue.
        /// </summary>
        public static readonly DependencyProperty IsAnimationEnabledProperty =
            DependencyProperty.Register("IsAnimationEnabled", typeof(bool),
            typeof(FluidListBoxBehavior), new UIPropertyMetadata(true));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)this.GetValue(ItemsSourceProperty); }
            set { this.SetValue(ItemsSourceProperty, value); }
        }

        public TimeSpan AnimationDuration
        {
            get { return (TimeSpan)this.GetValue(AnimationDurationProperty); }
            set { this.SetValue(AnimationDurationProperty, value); }
        }

        public bool IsAnimationEnabled
        {
            get { return (bool)GetValue(IsAnimationEnabledProperty); }
            set { SetValue(IsAnimationEnabledProperty, value); }
        }

        #endregion //Properties

        #region Fields

        /// <summary>
        /// The observable copy the ListBox is actually bound to; it lags the source while queued
        /// changes are replayed and is rebuilt for each new source or Reset.
        /// </summary>
        private IList itemsSourceInternal;
        private DoubleAnimation addAnimation;
        private DoubleAnimation removeAnimation;
        /// <summary>
        /// Changes received from the source but not yet started, oldest first; ExecuteNextAction
        /// takes index 0.
        /// </summary>
        private readonly List<Action> actionsFifo = new List<Action>();
        /// <summary>
        /// True while an add or remove chain is running; a change event starts the queue only when
        /// both flags are false.
        /// </summary>
        private bool isAddAnimating;
        private bool isRemoveAnimating;
        /// <summary>
        /// The change being replayed; its ItemsToAdd and ItemsToRemove lists are consumed from the
        /// front as items finish, and both empty means it is done.
        /// </summary>
        private Action currentAction;
        /// <summary>
        /// Items that were selected when each change began, kept so a value that is removed and
        /// reinserted can be selected again; it grows across consecutive changes and is cleared
        /// only when the queue runs dry.
        /// </summary>
        private readonly IList selectedItems = new List<object>();

        #endregion //Fields

        #region Constructors
        /// <summary>
        /// Builds both animations up front, so their Completed handlers are hooked before the first
        /// change arrives.
        /// </summary>
        public FluidListBoxBehavior()
        {
            InitAnim();
        }

        #endregion //Constructors
        #region Methods

        /// <summary>
        /// force recreates the animations even if they exist, which picks up the current
        /// AnimationDuration and drops any shortened duration.
        /// </summary>
        private void InitAnim(bool force = false)
        {
            InitAddAnim(force);
            InitRemoveAnim(force);
        }

        /// <summary>
        /// Each new animation gets its own Completed subscription; the replaced one is no longer
        /// used by AddItem.
        /// </summary>
        public void InitAddAnim(bool force = false)
        {
            if (this.addAnimation == null || force)
            {
                this.addAnimation = this.CreateAddAnimation();
                this.addAnimation.Completed += AddAnimation_Completed;
            }
        }

        private void InitRemoveAnim(bool force = false)
        {
            if (this.removeAnimation == null || force)
            {
                this.removeAnimation = this.CreateRemoveAnimation();
                this.removeAnimation.Completed += RemoveAnimation_Completed;
            }
        }

        /// <summary>
        /// From and To are both 0 here; AddItem sets To to the new container's height before each
        /// use, so the item grows from zero to its natural height.
        /// </summary>
        private DoubleAnimation CreateAddAnimation()
        {
            return new DoubleAnimation(0, 0, new Duration(this.AnimationDuration));
        }

        /// <summary>
        /// RemoveItem sets From to the container's current height before each use, so the item
        /// shrinks from there to zero.
        /// </summary>
        private DoubleAnimation CreateRemoveAnimation()
        {
            return new DoubleAnimation(0, 0, new Duration(this.AnimationDuration));
        }

        /// <summary>
        /// Rejects collection views outright and returns null for anything that is not an IList,
        /// which callers then treat as not observable.
        /// </summary>
        static IList GetList(IEnumerable enumerable)
        {
            if (enumerable is ICollectionView)
                throw new Exception("Cannot bind ItemsSource to ICollectionView (not supported)");

            return enumerable as IList;
        }

        /// <summary>
        /// Inserts the first pending addition of the current change into the copy and starts its
        /// grow animation; AddAnimation_Completed calls back here for the next one, and once no
        /// additions remain this ends the add chain and moves on to the next queued change.
        /// </summary>
        private void AddItem()
        {
            try
            {
                if (currentAction.ItemsToAdd.Count > 0)
                {
                    // The duration is split across everything still to add: with AnimationDuration
                    // at 200 ms and three additions waiting in the queue, GetQueuedAddCount gives
                    // 4 and each item gets 50 ms. It is only ever shortened here and stays
                    // shortened until InitAddAnim(true) or AddAnimation_Completed resets it.
                    TimeSpan animDuration = this.GetAnimationDuration();
                    if (animDuration < this.AnimationDuration)
                    {
                        this.addAnimation.Duration = animDuration;
                    }
                    // Removals of the same change are still in the copy, so each one sitting
                    // before the insertion point pushes the target index up by one.
                    foreach (var v in currentAction.ItemsToRemove.Where(v => v.Position < currentAction.ItemsToAdd[0].Position))
                    {
                        currentAction.ItemsToAdd[0].Position += 1;
                    }
                    this.isAddAnimating = true;
                    //Insert item into item source
                    itemsSourceInternal.Insert(currentAction.ItemsToAdd[0].Position, currentAction.ItemsToAdd[0].Value);
                    if (selectedItems.Contains(currentAction.ItemsToAdd[0].Value))
                    {
                        this.SelectItem(currentAction.ItemsToAdd[0].Value);
                    }
                    // After the insertion, pending removals further down have moved one slot, so
                    // their indexes follow.
                    foreach (var v in currentAction.ItemsToRemove.Where(v => v.Position > currentAction.ItemsToAdd[0].Position))
                    {
                        v.Position += 1;
                    }
                    // Forces layout so the new item's container is generated and measured; without
                    // it ContainerFromIndex may return null and ActualHeight would not yet be
                    // known.
                    AssociatedObject.UpdateLayout();
                    var item = this.AssociatedObject.ItemContainerGenerator.ContainerFromIndex(currentAction.ItemsToAdd[0].Position) as ListBoxItem;
                    // The addition is consumed before the animation starts, so the Completed
                    // handler sees only what is left.
                    currentAction.ItemsToAdd.RemoveAt(0);
                    if (item != null)
                    {
                        addAnimation.To = item.ActualHeight;
                        item.BeginAnimation(FrameworkElement.HeightProperty, addAnimation);
                    }
                    else //if we cant generate item for some reason, we are skipping
                    {
                        // The item is already in the copy, so it stays there without animation;
                        // the recursion moves straight on to the next addition or ends the chain.
                        AddItem();
                    }
                }
                else
                {
                    // Reached once all additions are done, whether or not removals remain;
                    // recreating the animation restores its full duration before the next change.
                    this.isAddAnimating = false;
                    this.InitAddAnim(true);
                    this.ExecuteNextAction();
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.ERROR, ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// In Single mode, setting SelectedItem replaces any current selection rather than adding
        /// to it.
        /// </summary>
        private void SelectItem(object value)
        {
            // SelectedItems can only be changed in the multiple selection modes.
            if (this.AssociatedObject.SelectionMode == SelectionMode.Single)
            {
                this.AssociatedObject.SelectedItem = value;
            }
            else
            {
                this.AssociatedObject.SelectedItems.Add(value);
            }
        }

        /// <summary>
        /// Counts the item about to animate plus every addition waiting in later queued changes, so
        /// the result is at least 1; the current change's own remaining additions are not included.
        /// </summary>
        private int GetQueuedAddCount()
        {
            var returnValue = 1;
            try
            {
                returnValue += actionsFifo.Sum(v => v.ItemsToAdd.Count);
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.ERROR, ex.Message + ex.StackTrace);
            }
            return returnValue;

        }

        /// <summary>
        /// Starts shrinking the container of the current change's first pending removal; the item
        /// leaves the copy only in RemoveAnimation_Completed, which then calls back here for the
        /// next one.
        /// </summary>
        private void RemoveItem()
        {
            try
            {
                if (currentAction.ItemsToRemove.Count > 0)
                {
                    // Uses the same duration split as the add path, which is based on queued
                    // additions only.
                    TimeSpan animDuration = this.GetAnimationDuration();
                    if (animDuration < this.AnimationDuration)
                    {
                        this.removeAnimation.Duration = animDuration;
                    }
                    this.isRemoveAnimating = true;
                    // Positions are indexes into the copy, which AddItem has already adjusted for
                    // any insertion made before this runs.
                    var item = this.AssociatedObject.ItemContainerGenerator.ContainerFromIndex(currentAction.ItemsToRemove[0].Position) as ListBoxItem;
                    if (item != null)
                    {
                        // Shrinks from the current rendered height to the To value of 0 set when
                        // the animation was created.
                        this.removeAnimation.From = item.ActualHeight;
                        item.BeginAnimation(FrameworkElement.HeightProperty, this.removeAnimation);
                    }
                    else
                    {
                        //not sure how can we get here,  however if we are not able to do animation, easiest way is to continue
                        RemoveAnimation_Completed(null, null);
                    }
                }
                else
                {
                    // Mirrors the end of the add chain: recreating the animation drops any
                    // shortened duration.
                    this.isRemoveAnimating = false;
                    this.InitRemoveAnim(true);
                    this.ExecuteNextAction();
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.ERROR, ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Starts the oldest queued change, or clears the remembered selection when none is
        /// waiting; both busy flags are reset because the new change starts its own chains.
        /// </summary>
        private void ExecuteNextAction()
        {
            try
            {
                if (actionsFifo.Count > 0)
                {
                    this.isAddAnimating = false;
                    this.isRemoveAnimating = false;
                    // Takes a snapshot of the selection before any items are taken out, since
                    // removing an item from the copy also unselects it.
                    foreach (var v in AssociatedObject.SelectedItems)
                    {
                        selectedItems.Add(v);
                    }
                    var act = actionsFifo[0];
                    // The entry is removed before it runs, because ExecuteAction can come straight
                    // back here through Reset or Replace.
                    actionsFifo.RemoveAt(0);
                    this.ExecuteAction(act);
                }
                else
                {
                    selectedItems.Clear();
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.ERROR, ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Dispatches on the change type. Reset and a one-for-one Replace are applied to the copy
        /// at once and continue straight to the next change; anything else starts the add chain,
        /// the remove chain or both, and the end of those chains triggers the next change.
        /// </summary>
        private void ExecuteAction(Action action)
        {
            try
            {
                LoggingManager.Instance.AddLog(LoggingLevel.DEBUG, action.Type + " " + action.ItemsToAdd.Count + " " + action.ItemsToRemove.Count);
                this.currentAction = action;
                // Reset carries no items, so the internal copy is rebuilt from the source in one
                // go, without animation. The source already holds every change queued behind the
                // reset, so those are dropped rather than applied a second time.
                if (action.Type == NotifyCollectionChangedAction.Reset)
                {
                    // The copy is refilled in place from the current source rather than replaced,
                    // then assigned to the ListBox again.
                    var source = GetList(ItemsSource);
                    this.itemsSourceInternal.Clear();
                    foreach (var v in source)
                    {
                        this.itemsSourceInternal.Add(v);
                    }
                    this.AssociatedObject.ItemsSource = this.itemsSourceInternal;
                    this.actionsFifo.Clear();
                    this.ExecuteNextAction();
                }
                else if (action.Type == NotifyCollectionChangedAction.Replace && action.ItemsToAdd.Count == 1 && action.ItemsToRemove.Count == 1)
                {
                    //lets just change the object
                    this.itemsSourceInternal.RemoveAt(action.ItemsToRemove[0].Position); 
                    // The insert happens after the removal at the old index; for an in-place
                    // replace both indexes are the same, so the list length stays unchanged.
                    this.itemsSourceInternal.Insert(action.ItemsToAdd[0].Position, action.ItemsToAdd[0].Value);
                    // Removing the old value unselected it, so the selection is restored when the
                    // new value equals a remembered one.
                    if (selectedItems.Contains(currentAction.ItemsToAdd[0].Value))
                    {
                        this.SelectItem(currentAction.ItemsToAdd[0].Value);
                    }
                    this.ExecuteNextAction();
                }
                else
                {
                    // Both chains can run at once when a change has both additions and removals.
                    // AddItem runs first, so its first insertion has already shifted the removal
                    // indexes before RemoveItem reads them.
                    if (!this.isAddAnimating && action.ItemsToAdd.Count > 0)
                    {
                        this.AddItem();
                    }
                    if (!this.isRemoveAnimating && action.ItemsToRemove.Count > 0)
                    {
                        this.RemoveItem();
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.ERROR, ex.Message + ex.StackTrace);
            }
        }


        /// <summary>
        /// Per-item duration: 1 ms when animation is disabled, otherwise AnimationDuration divided
        /// by GetQueuedAddCount, so a long backlog plays faster.
        /// </summary>
        private TimeSpan GetAnimationDuration()
        {
            var animationDuration = TimeSpan.FromMilliseconds(1);
            if (IsAnimationEnabled)
            {
                animationDuration = TimeSpan.FromMilliseconds(this.AnimationDuration.TotalMilliseconds / (this.GetQueuedAddCount() == 0 ? 1 : this.GetQueuedAddCount()));
            }

            return animationDuration;
        }

        /// <summary>
        /// Ends the add side only when the current change has nothing left at all; otherwise
        /// AddItem either animates the next addition or, if only removals remain, closes the add
        /// chain itself.
        /// </summary>
        private void AddAnimation_Completed(object sender, EventArgs e)
        {
            try
            {
                if (currentAction.ItemsToAdd.Count == 0 && currentAction.ItemsToRemove.Count == 0)
                {
                    this.isAddAnimating = false;
                    // Restores the full duration after any shortening by GetAnimationDuration.
                    this.addAnimation.Duration = this.AnimationDuration;
                    this.ExecuteNextAction();
                }
                else
                {
                    this.AddItem();
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.ERROR, ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs after an item has shrunk, or directly from RemoveItem when no container exists, and
        /// only at this point removes the item from the copy.
        /// </summary>
        private void RemoveAnimation_Completed(object sender, EventArgs e)
        {
            try
            {
                if (currentAction.ItemsToAdd.Count == 0 && currentAction.ItemsToRemove.Count == 0)
                {
                    this.isRemoveAnimating = false;
                    this.InitRemoveAnim(true);
                    this.ExecuteNextAction();
                }
                else
                {
                    // Additions of the same change that come after the removed index move up by
                    // one, so an addition at 5 becomes 4 after index 2 is removed.
                    itemsSourceInternal.RemoveAt(currentAction.ItemsToRemove[0].Position);
                    foreach (var v in currentAction.ItemsToAdd)
					{
                        if (v.Position > currentAction.ItemsToRemove[0].Position)
						{
							v.Position -= 1;
						}
					}

                    // The removal is consumed only after it has happened; RemoveItem then animates
                    // the next one or ends the chain.
                    currentAction.ItemsToRemove.RemoveAt(0);
                    this.RemoveItem();
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.ERROR, ex.Message + ex.StackTrace);
            }
        }

        #endregion //Methods

        #region Handlers

        /// <summary>
        /// Moves the behavior from the old source to the new one: it unsubscribes and abandons
        /// pending work, then subscribes, copies the new items into a fresh ObservableCollection
        /// and binds the ListBox to that copy.
        /// </summary>
        static void ItemsSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            try
            {
                var fluidBehavior = o as FluidListBoxBehavior;
                // With no ListBox attached yet, the new value is neither subscribed nor copied
                // here.
                if (fluidBehavior != null && fluidBehavior.AssociatedObject == null)
                {
                    return;
                }

                if (args.OldValue != null)
                {
                    var coll = (IEnumerable)args.OldValue;
                    var list = GetList(coll);
                    var notifyCollectionChanged = list as INotifyCollectionChanged;
                    if (notifyCollectionChanged != null)
                    {
                        if (fluidBehavior != null)
                        {
                            notifyCollectionChanged.CollectionChanged -=
                                fluidBehavior.ItemsSource_CollectionChanged;
                            // Changes still queued or animating belong to the old source; an empty
                            // current action makes the running animations end their chain.
                            fluidBehavior.actionsFifo.Clear();
                            fluidBehavior.currentAction = new Action();
                        }
                    }
                    
                }

                //Add new handler
                var enumerable = (IEnumerable)args.NewValue;
                // GetList throws for a collection view. That exception, like the
                // InvalidOperationException below for a source that is not an observable IList, is
                // caught and logged, so the ListBox keeps its previous items.
                var iList = GetList(enumerable);
                var newValueINotifyCollectionChanged = iList as INotifyCollectionChanged;
                if (newValueINotifyCollectionChanged != null)
                {
                    if (fluidBehavior != null)
                    {
                        newValueINotifyCollectionChanged.CollectionChanged += fluidBehavior.ItemsSource_CollectionChanged;
                        fluidBehavior.itemsSourceInternal = new ObservableCollection<object>();
                        foreach (var v in iList)
                        {
                            fluidBehavior.itemsSourceInternal.Add(v);
                        }
                        fluidBehavior.AssociatedObject.ItemsSource = fluidBehavior.itemsSourceInternal; 
                    }
                }
                else if (enumerable == null && fluidBehavior != null)
                {
                    // A null source clears the ListBox.
                    fluidBehavior.AssociatedObject.ItemsSource = null;
                }
                else
                {
                    throw new InvalidOperationException("FluidListBoxBehavior.ItemsSource must implement INotifyCollectionChanged");
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.ERROR, ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Recreates both animations so the new duration applies to later items.
        /// </summary>
        static void AnimationDurationChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            try
            {
                var fluidBehavior = o as FluidListBoxBehavior;
                if (fluidBehavior != null)
                {
                    fluidBehavior.InitAnim(true);
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.ERROR, ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Turns each notification into queued entries: a Reset becomes an empty entry, old items
        /// become an entry of removals and new items an entry of additions. Positions count up from
        /// the starting index, and a Move therefore queues a removal entry followed by an addition
        /// entry.
        /// </summary>
        void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    var action = new Action
                                          {
                                              Type = e.Action
                                          };
                    this.actionsFifo.Add(action);

                }
                else
                {
                    if (e.OldItems != null)
                    {
                        Action action = new Action
                        {
                            Type = e.Action
                        };

                        int i = e.OldStartingIndex;
                        foreach (object v in e.OldItems)
                        {
                            action.ItemsToRemove.Add(new OrderedObject
                            {
                                Position = i,
                                Value = v
                            });
                            i++;
                        }
                        this.actionsFifo.Add(action);
                    }
                    if (e.NewItems != null)
                    {
                        var action = new Action
                        {
                            Type = e.Action
                        };
                        var i = e.NewStartingIndex;
                        foreach (var v in e.NewItems)
                        {
                            action.ItemsToAdd.Add(new OrderedObject
                            {
                                Position = i,
                                Value = v
                            });
                            i++;
                        }

                        // A Replace with old items merges into the removal entry just queued, so
                        // ExecuteAction sees both lists together and can swap a single item in
                        // place.
                        if (e.Action == NotifyCollectionChangedAction.Replace && e.OldItems != null)
                        {
                            //If we rplace and old value exists, that most properly means rename we dont want removal we want to keep selection, 
                            //so lets just join these two operations to one with all values
                            this.actionsFifo[this.actionsFifo.Count - 1].ItemsToAdd = action.ItemsToAdd;
                        }
                        else
                        {
                            this.actionsFifo.Add(action);
                        }
                    }
                }

                // While a chain is running the new entry simply waits; the end of that chain calls
                // ExecuteNextAction.
                if (!this.isRemoveAnimating && !this.isAddAnimating)
                {
                    this.ExecuteNextAction();
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.ERROR, ex.Message + ex.StackTrace);
            }
        }

        #endregion //Handlers

    }

}
