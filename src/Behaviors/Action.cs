using System.Collections.Generic;
using System.Collections.Specialized;

namespace TORBETOR.Controls.Behaviors
{
    /// <summary>
    /// One queued change of the bound collection: the items it adds and removes, with their places.
    /// </summary>
    internal class Action
    {
        private List<OrderedObject> itemsToAdd = new List<OrderedObject>();
        private readonly List<OrderedObject> itemsToRemove = new List<OrderedObject>();

        public NotifyCollectionChangedAction Type { get; set; }

        public List<OrderedObject> ItemsToAdd
        {
            get { return this.itemsToAdd; }
            set { this.itemsToAdd = value; }
        }

        public List<OrderedObject> ItemsToRemove
        {
            get { return this.itemsToRemove; }
        }
    }
}
