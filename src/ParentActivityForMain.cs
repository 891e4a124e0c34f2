/*
 * Numbering starts at 1, so zero matches no member.
 */
namespace ZendaLia
{
    public enum ParentActivityForMain
    {
        Splash = 1,
        UserList = 2,
        AdminList = 3
    }
}
