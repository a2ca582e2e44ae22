/*
 * Stands in for Foundation's NSNotificationCenter and NSNotification: observers are kept in memory
 * and called synchronously when a stand-in object posts a notification.
 */
namespace Foundation;

public class NSNotification : NSObject
{
    internal NSNotification()
    {
    }
}

public class NSNotificationCenter : NSObject
{
    private readonly List<Observer> _observers = [];

    public static NSNotificationCenter DefaultCenter { get; } = new();

    /// <summary>
    /// A null fromObject observes the notification from every sender.
    /// </summary>
    public NSObject AddObserver(NSString aName, Action<NSNotification> notify, NSObject? fromObject)
    {
        var observer = new Observer(aName.ToString(), notify, fromObject);

        lock (_observers)
        {
            _observers.Add(observer);
        }

        return observer;
    }

    public void RemoveObserver(NSObject observer)
    {
        lock (_observers)
        {
            _observers.RemoveAll(o => ReferenceEquals(o, observer));
        }
    }

    internal void Post(NSString name, NSObject sender)
    {
        Observer[] matching;

        lock (_observers)
        {
            matching = _observers
                .Where(o => o.Name == name.ToString() && (o.FromObject is null || ReferenceEquals(o.FromObject, sender)))
                .ToArray();
        }

        foreach (var observer in matching)
        {
            observer.Notify(new NSNotification());
        }
    }

    private sealed class Observer(string name, Action<NSNotification> notify, NSObject? fromObject) : NSObject
    {
        public string Name { get; } = name;
        public Action<NSNotification> Notify { get; } = notify;
        public NSObject? FromObject { get; } = fromObject;
    }
}
