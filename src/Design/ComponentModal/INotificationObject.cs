namespace Design.Velrano.ComponentModal
{
    /// <summary>
    /// An object that notifies its property changes.
    /// </summary>
    public interface INotificationObject
    {
    }
}
