/*
 * Mutable holder of ten unsigned 64-bit values, a name and a quantity; every property starts at
 * zero or an empty string, so a new instance needs no further setup.
 */
namespace rallezo.Services.Integrations.Models
{
public class UICItem
{
	public ulong UICVal0 { get; set; } = 0;
	public ulong UICVal1 { get; set; } = 0;
	public ulong UICVal2 { get; set; } = 0;
	public ulong UICVal3 { get; set; } = 0;
	public ulong UICVal4 { get; set; } = 0;
	public ulong UICVal5 { get; set; } = 0;
	public ulong UICVal6 { get; set; } = 0;
	public ulong UICVal7 { get; set; } = 0;
	public ulong UICVal8 { get; set; } = 0;
	public ulong UICVal9 { get; set; } = 0;

	public string UICName { get; set; } = "";
	public int UICQty { get; set; } = 0;
}
}
