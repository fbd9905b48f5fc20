/*
 * Candidate origin; Dto.Candidate sends its member name as source.
 */
namespace PiloteHub.Models;

public enum DriverSource
{
    WindowsUpdate,
    Local
}
