/*
 * An enum with no named values; the settings test stores only its default, zero.
 */
namespace RadioStudio.Models;

public enum JingleSelectionMode
{
}
