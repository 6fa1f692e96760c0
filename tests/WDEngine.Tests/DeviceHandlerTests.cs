/*
 * Checks that a subscriber to DeviceHandler's arrival event is called even when an earlier one
 * throws. Fire returns false with no subscriber and true with some.
 */
using System;
using Xunit;

namespace WDEngine.Tests
{
    public class DeviceHandlerTests
    {
        [Fact]
        public void FireCallsEverySubscriberPastOneThatThrowsAndNoneOnceRemoved()
        {
            DeviceHandler handler = DeviceHandler.Singleton;
            int calls = 0;
            DeviceArrivalNotification throws = evt => throw new InvalidOperationException();
            DeviceArrivalNotification counts = evt => calls++;
            Assert.False(handler.FireDeviceArrivalNotificationEvent(new DeviceEventArgs()));

            handler.DeviceArrivalEvent += throws;
            handler.DeviceArrivalEvent += counts;
            // The throwing subscriber runs first, yet the count still reaches 1 and Fire still
            // returns true.
            Assert.True(handler.FireDeviceArrivalNotificationEvent(new DeviceEventArgs()));
            Assert.Equal(1, calls);

            handler.DeviceArrivalEvent -= throws;
            handler.DeviceArrivalEvent -= counts;
            Assert.False(handler.FireDeviceArrivalNotificationEvent(new DeviceEventArgs()));
            Assert.Equal(1, calls);
        }
    }
}
