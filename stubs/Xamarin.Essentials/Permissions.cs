// Stand-in for Xamarin.Essentials.Permissions: the host grants every permission the app asks for.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Disabled,
        Granted,
        Restricted,
    }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        /// <summary>
        /// Grants at once with no prompt, where the real call shows the platform's permission
        /// dialog.
        /// </summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        public abstract class BasePermission
        {
        }

        public class StorageRead : BasePermission
        {
        }

        public class StorageWrite : BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }
    }
}
