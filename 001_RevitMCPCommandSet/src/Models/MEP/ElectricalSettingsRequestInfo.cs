/*
 * Empty request shape for the electrical settings command; it carries no fields.
 */
namespace RevitMCPCommandSet.Models.MEP
{
    public class ElectricalSettingsRequestInfo
    {
    }
}
