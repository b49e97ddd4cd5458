/*
 * Context items addressed by index: CIE_Count gives how many, and each index has a name, enabled
 * flag, icon and click.
 */
namespace NordaVio.Applications.Interfaces
{    

    // ---------------------------------------------
    // implemented in modules
    public interface IkbContextItemsExt 
    {
        int     CIE_Count { get; }
        string  CIE_getName(int Index);
        bool    CIE_getEnabled(int Index);
        string  CIE_getIcon(int Index);
        void    CIE_Clicked(int Index);
    }

}
