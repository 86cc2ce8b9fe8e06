// Stand-in for EMBClasses.EHoopType of the embroidery software's shared classes:
// the hoop names that a design's properties give (DesignPropertiesHoop compares them).
namespace EMBClasses
{
	public enum EHoopType
	{
		mega,
		large,
		middle,
		small_free_arm,
		small
	}
}
