/*
 * Provides one shared hub for four kinds of device notification: arrival, remove complete,
 * discovery and update. Subscribers attach through event accessors that add to protected multicast
 * delegate fields. Producers call the matching Fire method, which calls each subscriber in turn.
 * The Singleton property creates the instance on first use, and later calls return that same
 * object.
 */
using System;
using System.Collections.Generic;

namespace WDEngine
{
    /// <summary>
    /// Each delegate takes a single argument object, and the Fire methods pass it to every
    /// subscriber as it is.
    /// </summary>
    public delegate void DeviceArrivalNotification(DeviceEventArgs evt);
    public delegate void DeviceDiscoveryNotification(DeviceDiscoveryArgs evt);
    public delegate void DeviceRemoveCompleteNotification(DeviceEventArgs evt);
    public delegate void DeviceUpdateNotification(DeviceUpdateArgs evt);

    public class DeviceHandler
    {
        #region Instance
        /// <summary>
        /// Set once, by the first read of Singleton.
        /// </summary>
        protected static DeviceHandler _instance;
        #endregion 

        #region Data Members
        /// <summary>
        /// Declaring a raw void pointer requires the assembly to be compiled with unsafe code
        /// enabled.
        /// </summary>
        protected unsafe void* _hDevNotify;
        protected DeviceArrivalNotification _OnDeviceArrival;
        protected DeviceRemoveCompleteNotification _OnDeviceRemoveComplete;
        protected DeviceDiscoveryNotification _OnDeviceDiscovered;
        protected DeviceUpdateNotification _OnDeviceUpdated;
        #endregion Data Members 

        #region Constructors
        /// <summary>
        /// Outside code cannot call this constructor, so it reaches the instance through Singleton,
        /// while derived types can still construct their own.
        /// </summary>
        protected DeviceHandler()
        {
        }
        #endregion Constructors

        #region Properties
        public static DeviceHandler Singleton
        {
            get
            {
                if (null == _instance)
                {
                    _instance = new DeviceHandler();
                }
                return _instance;
            }
        }
        #endregion Properties

        #region Events
        /// <summary>
        /// The accessors forward to a protected field instead of a compiler-generated one, so
        /// derived types can also read or invoke the subscriber list.
        /// </summary>
        public event DeviceArrivalNotification DeviceArrivalEvent
        {
            add
            {
                _OnDeviceArrival += value;
            }
            remove
            {
                _OnDeviceArrival -= value;
            }
        }
        public event DeviceRemoveCompleteNotification DeviceRemoveCompleteEvent
        {
            add
            {
                _OnDeviceRemoveComplete += value;
            }
            remove
            {
                _OnDeviceRemoveComplete -= value;
            }
        }
        public event DeviceDiscoveryNotification DeviceDiscoveryEvent
        {
            add
            {
                _OnDeviceDiscovered += value;

            }
            remove
            {
                _OnDeviceDiscovered -= value;
            }
        }
        public event DeviceUpdateNotification DeviceUpdateEvent
        {
            add
            {
                _OnDeviceUpdated += value;

            }
            remove
            {
                _OnDeviceUpdated -= value;
            }
        }
        #endregion Events

        #region Dispatchers
        /// <summary>
        /// Returns false only when nobody is subscribed, and true otherwise, even if every handler
        /// threw. Handlers are called one by one from GetInvocationList so that an exception in
        /// one, which DynamicInvoke wraps in TargetInvocationException, is swallowed and the rest
        /// still run. For example, with three handlers where the second throws, the first and third
        /// still run and the result is true.
        /// </summary>
        public bool FireDeviceArrivalNotificationEvent(DeviceEventArgs evt)
        {
            // Raise that event! Dispatch any subscribers.
            if (null != _OnDeviceArrival)
                foreach (System.Delegate handler in _OnDeviceArrival.GetInvocationList())
                {
                    try
                    {
                        handler.DynamicInvoke(new object[] { evt });
                    }
                    catch (Exception)
                    {
                    }
                }
            else
                return false;
            return true;
        }
        /// <summary>
        /// Same dispatch and return rule as the arrival dispatcher, for remove-complete
        /// subscribers.
        /// </summary>
        public bool FireDeviceRemoveCompleteNotificationEvent(DeviceEventArgs evt)
        {
            // Raise that event! Dispatch any subscribers.
            if (null != _OnDeviceRemoveComplete)
                foreach (System.Delegate handler in _OnDeviceRemoveComplete.GetInvocationList())
                {
                    try
                    {
                        handler.DynamicInvoke(new object[] { evt });
                    }
                    catch (Exception)
                    {
                    }
                }
            else
                return false;
            return true;
        }
        /// <summary>
        /// Same dispatch and return rule, for discovery subscribers.
        /// </summary>
        public bool FireDeviceDiscoveryNotificationEvent(DeviceDiscoveryArgs e)
        {
            // Raise that event! Dispatch any subscribers.
            if (null != _OnDeviceDiscovered)
                foreach (System.Delegate handler in _OnDeviceDiscovered.GetInvocationList())
                {
                    try
                    {
                        handler.DynamicInvoke(new object[] { e });
                    }
                    catch (Exception)
                    {
                    }
                }
            else
                return false;
            return true;
        }
        /// <summary>
        /// Same dispatch and return rule, for update subscribers.
        /// </summary>
        public bool FireDeviceUpdateNotificationEvent(DeviceUpdateArgs e)
        {
            // Raise that event! Dispatch any subscribers.
            if (null != _OnDeviceUpdated)
                foreach (System.Delegate handler in _OnDeviceUpdated.GetInvocationList())
                {
                    try
                    {
                        handler.DynamicInvoke(new object[] { e });
                    }
                    catch (Exception)
                    {
                    }
                }
            else
                return false;
            return true;
        }
        #endregion Dispatchers
    }
}
