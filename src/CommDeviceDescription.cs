namespace Syrorel.Net.CommControllers
{
    /// <summary>
    /// This is a base class that is used to describe other
    /// communication channels used to contact a device.
    /// </summary>
    public class CommDeviceDescription
    {
        /// <summary>
        /// The name of the device.
        /// </summary>
        private string name;

        /// <summary>
        /// Property to  name
        /// </summary>
		public string Name
		{
			// Returns null until a name is set.
			get { return this.name; }
			// Any value, including null, is stored as given.
			set { this.name = value; }
		}
    }
}
