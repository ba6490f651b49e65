/*
 * Parameterless callback signalling that the DNS settings changed; it carries no values.
 */
namespace Shared.Client.Logic.Components.Controller.Types
{
    public delegate void DnsSettingsChanged();
}
