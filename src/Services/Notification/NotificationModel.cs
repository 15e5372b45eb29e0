/*
 * An empty model with only a parameterless constructor.
 */
namespace Esigner.Services.Notification;
public class NotificationModel
    {
    public NotificationModel() { }
    }
