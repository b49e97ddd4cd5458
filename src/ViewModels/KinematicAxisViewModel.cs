/*
 * Presents one joint of a kinematic component as a list item. Its display name is read from the
 * joint on every access, and its icon is a fixed path string.
 */
using VisualComponents.Create3D;

namespace NordaVio.Applications.ViewModels
{
  public class KinematicAxisViewModel : Caliburn.Micro.PropertyChangedBase
  {
        private IJoint m_Joint;
        private KinematicComponentViewModel m_Parent;
        private object m_EncapsulatedObject;

        public string Name
        {
            get { return m_Joint.Name; }
        }

        public string ImageSvg
        {
            get
            {
                return "M0,0z M16,16z M3,3 3,13 13,13 13,3  z"; // box
            }
        }

        /// <summary>
        /// A free-form object slot with change notification; the constructor leaves it null.
        /// </summary>
        public object EncapsulatedObject
        {
            get { return m_EncapsulatedObject; }
            set
            {
                m_EncapsulatedObject = value;
                this.NotifyOfPropertyChange("EncapsulatedObject");
            }
        }

        public KinematicAxisViewModel(KinematicComponentViewModel componentViewModel, IJoint joint)
        {
            m_Parent = componentViewModel;
            m_Joint = joint;
        }
    }
    
}
