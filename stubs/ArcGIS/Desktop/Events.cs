// Stand-in for the ArcGIS Pro host's events (ArcGIS.Core.Events, ArcGIS.Desktop.Mapping.Events),
// which can't be had here: each event keeps its subscribers and calls them when it is published.
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGIS.Core.Events;

namespace ArcGIS.Core.Events
{
    public class SubscriptionToken
    {
        internal SubscriptionToken(Action unsubscribe)
        {
            Unsubscribe = unsubscribe;
        }

        internal Action Unsubscribe { get; }
    }

    /// <summary>The subscribers of one event.</summary>
    public class EventSubscribers<TArgs>
    {
        private readonly List<(SubscriptionToken Token, Action<TArgs> Action)> _subscribers = new List<(SubscriptionToken, Action<TArgs>)>();

        public SubscriptionToken Subscribe(Action<TArgs> action)
        {
            SubscriptionToken token = null;
            token = new SubscriptionToken(() => _subscribers.RemoveAll(s => s.Token == token));
            _subscribers.Add((token, action));
            return token;
        }

        public void Publish(TArgs args)
        {
            foreach (var subscriber in _subscribers.ToList())
                subscriber.Action(args);
        }
    }
}

namespace ArcGIS.Desktop.Mapping.Events
{
    public class MapViewEventArgs : EventArgs
    {
        public MapViewEventArgs(MapView mapView)
        {
            MapView = mapView;
        }

        public MapView MapView { get; }
    }

    public class MapViewCameraChangedEventArgs : MapViewEventArgs
    {
        public MapViewCameraChangedEventArgs(MapView mapView)
            : base(mapView)
        {
        }
    }

    public static class MapViewCameraChangedEvent
    {
        internal static EventSubscribers<MapViewCameraChangedEventArgs> Subscribers { get; } = new EventSubscribers<MapViewCameraChangedEventArgs>();

        /// <summary>
        /// keepSubscriberAlive is ignored: the stub always holds the action strongly until
        /// Unsubscribe, unlike ArcGIS Pro, which with false keeps only a weak reference, so a
        /// subscriber nothing else keeps alive can be collected and stop hearing the event.
        /// </summary>
        public static SubscriptionToken Subscribe(Action<MapViewCameraChangedEventArgs> action, bool keepSubscriberAlive = false) => Subscribers.Subscribe(action);

        public static void Unsubscribe(SubscriptionToken token) => token?.Unsubscribe();

        public static void Publish(MapViewCameraChangedEventArgs args) => Subscribers.Publish(args);
    }

    public static class DrawCompleteEvent
    {
        internal static EventSubscribers<MapViewEventArgs> Subscribers { get; } = new EventSubscribers<MapViewEventArgs>();

        public static SubscriptionToken Subscribe(Action<MapViewEventArgs> action, bool keepSubscriberAlive = false) => Subscribers.Subscribe(action);

        public static void Unsubscribe(SubscriptionToken token) => token?.Unsubscribe();

        public static void Publish(MapViewEventArgs args) => Subscribers.Publish(args);
    }

    public static class TOCSelectionChangedEvent
    {
        internal static EventSubscribers<MapViewEventArgs> Subscribers { get; } = new EventSubscribers<MapViewEventArgs>();

        public static SubscriptionToken Subscribe(Action<MapViewEventArgs> action, bool keepSubscriberAlive = false) => Subscribers.Subscribe(action);

        public static void Unsubscribe(SubscriptionToken token) => token?.Unsubscribe();

        public static void Publish(MapViewEventArgs args) => Subscribers.Publish(args);
    }
}
