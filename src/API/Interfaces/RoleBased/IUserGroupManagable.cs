namespace API.Interfaces.RoleBased
{
    /// <summary>
    /// Marks a service that manages users and groups.
    /// </summary>
    public interface IUserGroupManagable
    {
    }
}
