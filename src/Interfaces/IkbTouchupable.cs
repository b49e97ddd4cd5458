/*
 * Marks an object that supports one parameterless TouchUp action.
 */
namespace NordaVio.Applications.Interfaces {
    // ---------------------------------------------------------

    public interface IkbTouchupable
    {
        void TouchUp();
    }

}
