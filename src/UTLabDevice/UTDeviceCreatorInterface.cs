namespace UT.Device
{
    /// <summary>
    /// What the host calls on a device's creator
    /// </summary>
    public interface UTDeviceCreatorInterface
    {
        /// <summary>
        /// Returns the base type; callers cast it to the concrete device, as with UTCCLink.
        /// </summary>
        UTBaseDevice CreateInstance();

        void Dispose();
    }
}
