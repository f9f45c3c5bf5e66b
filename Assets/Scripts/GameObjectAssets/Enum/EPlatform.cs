/*
 * Platform identifiers, with all as zero, the enum's default value.
 */
namespace ALVELIA 
{
	public enum EPlatform
	{
		all = 0,
		pc = 1,
		android = 2,
		ios = 3
	}
}
