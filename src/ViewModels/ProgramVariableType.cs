/*
 * Program variable kinds; undefined is 0, so it is the default.
 */
namespace NordaVio.Applications.ViewModels
{
    // ==========================================================
    public enum ProgramVariableType
    {
        undefined = 0, 
        boolean, 
        integer, 
        real, 
    }
}
