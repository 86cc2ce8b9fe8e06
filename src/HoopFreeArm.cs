namespace EcOnPc
{
	/// <summary>
	/// The small hoop on the free arm. The frame reports it as the small hoop with
	/// its free arm flag; the PC gives it a code of its own.
	/// </summary>
	public class HoopFreeArm : Hoop
	{
		public const OptimaCommands.THoopCode kFreeArmCode =
			(OptimaCommands.THoopCode)((int)OptimaCommands.FREIARM_MASK | (int)OptimaCommands.THoopCode.hcSmallHoop);

		public HoopFreeArm()
			: base(kFreeArmCode, "SmallHoopFreeArm")
		{
		}

		public static OptimaCommands.THoopCode CheckForFreeArmCode(bool freeArm, OptimaCommands.THoopCode code)
		{
			if (freeArm && code == OptimaCommands.THoopCode.hcSmallHoop)
			{
				return kFreeArmCode;
			}
			return code;
		}

		public static OptimaCommands.THoopCode ReduceFreeArmCode(OptimaCommands.THoopCode code)
		{
			if (code == kFreeArmCode)
			{
				return OptimaCommands.THoopCode.hcSmallHoop;
			}
			return code;
		}
	}

	public enum ExpectedFootState
	{
		efsDown,
		efsUp
	}

	public enum EThreadAnimation
	{
		etaOff,
		etaUpper,
		etaLower,
		etaBoth
	}
}
