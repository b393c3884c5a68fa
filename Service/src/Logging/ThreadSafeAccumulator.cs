/*
 * Collects items from many threads under one lock. GetAllItems either hands back the live
 * collection and starts a fresh empty one, or returns a copy and leaves the items in place.
 */
using System.Collections.Generic;

namespace Service.Logging
{
  class ThreadSafeAccumulator<T>
  {
    private ICollection<T> _items = new LinkedList<T>();
    private object _itemsLock = new object();

    public void AddItem(T item)
    {
      lock(_itemsLock)
      {
        _items.Add(item);
      }
    }

    public ICollection<T> GetAllItems(bool andForget)
    {
      lock (_itemsLock)
      {
        ICollection<T> result;
        if(andForget)
        {
          // The old collection is returned as is; later AddItem calls go to the new one.
          result = _items;
          _items = new LinkedList<T>();
        }
        else
        {
          result = new List<T>(_items);
        }
        return result; 
      }
    }
  }

}
