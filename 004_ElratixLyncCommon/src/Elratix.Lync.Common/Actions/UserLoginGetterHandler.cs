using Elratix.Lync.Common.Interfaces;

namespace Elratix.Lync.Common.Actions
{
    /// <summary>
	/// Delegate for getting normalized user login
	/// </summary>
	public delegate string UserLoginGetterHandler(IUser user);
}
