/*
 * Kinds of recipient an update package can be addressed to, stored by name.
 */
namespace LanteZo
{
    public enum UpdateTarget : int
    {
        Client,
        Server
    }
}
