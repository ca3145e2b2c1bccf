/*
 * Declares an empty Notification class with no fields, methods or behavior.
 */
namespace epsSender
{
    public class Notification
    {
    }
}
