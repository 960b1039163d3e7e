using Newtonsoft.Json;

namespace DorvaTix.SuperAlgo
{
	public class SuperAlgoParameter : StdSpiAlgorithmSettings
	{
		/// <summary>
		/// Serial Flash variant
		/// </summary>
		public SelectedDevice SelectedDevice = SelectedDevice.NoDevice;

		/// <summary>
		/// SuperAlgo algorithm reference
		/// </summary>
		public SuperAlgo Ref;

		public SuperAlgoParameter(SuperAlgo classRef)
		{
			this.Ref = classRef;
		}

		/// <summary>
		/// Filled by the ISSI volatile read register step with the value the device held before
		/// that step overwrote it; zero until the step runs.
		/// </summary>
		public byte CurrentReadRegisterValue { get; set; }

		/// <summary>
		/// Same as above, for the extended read register.
		/// </summary>
		public byte CurrentExtReadRegisterValue { get; set; }

		/// <summary>
		/// Macronix 25UX functionality register default value - volatile
		/// </summary>
		public byte[] Mcx25RegisterDefault;

		/// <summary>
		/// Macronix 25UX functionality register mask - volatile
		/// </summary>
		public byte[] Mcx25RegisterMask;

		/// <summary>
		/// Winbond 25QX config register default value - volatile
		/// </summary>
		public byte[] Win25RegisterDefault;

		/// <summary>
		/// Winbond 25QX config register mask - volatile
		/// </summary>
		public byte[] Win25RegisterMask;

		/// <summary>
		/// Issi 25WPx config register default value - volatile
		/// </summary>
		public byte[] Issi25RegisterDefault;

		/// <summary>
		/// Issi 25WPx config register mask - volatile
		/// </summary>
		public byte[] Issi25RegisterMask;

		public bool SecurityRegisterEnabled;
	}
}
