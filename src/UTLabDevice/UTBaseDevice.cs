using System.Xml;
using System.Xml.Linq;

namespace UT.Device
{
    /// <summary>
    /// Base class of the lab devices.
    /// The host hands the device its own XML element (an XmlElement or an XElement) through "Element";
    /// the device reads and writes its settings in that element's "SpecificAtt" child.
    /// </summary>
    public abstract class UTBaseDevice
    {
        /// <summary>
        /// Kept as object so either XML kind can be held; nothing here checks what is set.
        /// </summary>
        protected object m_Element;

        /// <summary>
        /// The device's own XML element, an XmlElement or an XElement
        /// </summary>
        public object Element
        {
            get { return m_Element; }
            set { m_Element = value; }
        }

        /// <summary>
        /// Initiate the device
        /// </summary>
        /// <returns>true return initiate success , false return initiate faild</returns>
        public abstract bool Initiate();

        /// <summary>
        /// This is a plain method: the class does not implement IDisposable, so a using block
        /// cannot dispose it.
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Get a parameter; the base knows none.
        /// </summary>
        /// <param name="aParameter">Parameter name</param>
        /// <param name="aValue">Parameter value</param>
        /// <returns>True the parameter is known , False it is not</returns>
        public virtual bool GetParameter(string aParameter, ref object aValue)
        {
            // Leaves aValue as it was; a device with parameters overrides this.
            return false;
        }

        /// <summary>
        /// Set a parameter; the base knows none.
        /// </summary>
        /// <param name="aParameter">Parameter name</param>
        /// <param name="aValue">Parameter value</param>
        /// <returns>True the parameter is set , False it is not known</returns>
        public virtual bool SetParameter(string aParameter, object aValue)
        {
            return false;
        }

        /// <summary>
        /// Each overload pair does the same work on one XML kind, so both kinds must be kept in
        /// step.
        /// </summary>
        protected abstract bool LoadSpecificAttribute(XmlElement pXmlElement);

        protected abstract bool UpdateSpecificAttribute(XmlElement pXmlElement);

        protected abstract bool LoadSpecificAttribute(XElement pXElement);

        protected abstract bool UpdateSpecificAttribute(XElement pXElement);
    }
}
