using System.Collections.Generic;

namespace Shared.Client.Types
{
    /// <summary>
    /// Maps string ids to objects and back. Callers may lock on the dictionary itself to make
    /// several calls in a row; each call locks it too.
    /// </summary>
    public class BiDirectionalDictionary<T>
    {
        private readonly Dictionary<string, T> _objectsById = new Dictionary<string, T>();
        private readonly Dictionary<T, string> _idsByObject = new Dictionary<T, string>();

        /// <summary>
        /// A pair that holds the id or the object already is replaced. An object without an id
        /// cannot be addressed, so it is not added.
        /// </summary>
        public void AddObject(T obj, string id)
        {
            lock (this)
            {
                DeleteObject(obj);
                if (id == null)
                {
                    return;
                }

                if (_objectsById.TryGetValue(id, out T existing))
                {
                    _idsByObject.Remove(existing);
                }

                _objectsById[id] = obj;
                _idsByObject[obj] = id;
            }
        }

        /// <summary>
        /// False, with the default value, when no object has the id.
        /// </summary>
        public bool GetObjectFromId(string id, out T obj)
        {
            lock (this)
            {
                obj = default;
                return id != null && _objectsById.TryGetValue(id, out obj);
            }
        }

        public bool ObjectExists(T obj)
        {
            lock (this)
            {
                return obj != null && _idsByObject.ContainsKey(obj);
            }
        }

        public void DeleteObject(T obj)
        {
            lock (this)
            {
                if (obj == null || !_idsByObject.TryGetValue(obj, out string id))
                {
                    return;
                }

                _idsByObject.Remove(obj);
                _objectsById.Remove(id);
            }
        }

        public void Clear()
        {
            lock (this)
            {
                _objectsById.Clear();
                _idsByObject.Clear();
            }
        }
    }
}
