/*
 * Three review fields: rating, name and text.
 */
namespace SelveLix.Core.Reviews;

public enum ReviewField
{
    Rating,
    Name,
    Text,
}
