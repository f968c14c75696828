/*
 * Declares a dispatcher of events of one type to the listeners added to it.
 */
using System;

namespace LANNOLIX.EventDispatch
{
    public interface ICommandEventDispatcher<T>
    {
        void AddListener(Action<T> listener);

        void RemoveListener(Action<T> listener);

        /// <summary>
        /// Calls every listener with the event, in the order they were added.
        /// </summary>
        void Dispatch(T evt);
    }
}
