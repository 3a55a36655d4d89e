/*
 * Enumerates the fields a clipboard query can test and the comparison operators it can apply to
 * them.
 */
namespace ValroTra.Clipboard;

public enum ClipboardQueryField
{
  Search,
  Type,
  Process,
  Source,
  Group,
  Title,
  Text,
  Url,
  HasUrl,
  Length,
  Captured,
}

public enum ClipboardQueryOperator
{
  Contains,
  Regex,
  Equal,
  NotEqual,
  GreaterThan,
  GreaterThanOrEqual,
  LessThan,
  LessThanOrEqual,
}
