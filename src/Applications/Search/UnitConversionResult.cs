namespace ValroTra.Applications.Search;

/// <summary>
/// 一次单位换算的结果：原始数值与单位、换算后的数值与单位，以及所属类别。
/// </summary>
internal sealed record UnitConversionResult(
	double SourceValue,
	string SourceUnit,
	double Value,
	string TargetUnit,
	string Category);
