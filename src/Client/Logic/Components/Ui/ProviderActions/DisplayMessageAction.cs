/*
 * Action that only shows a message, identified by the type "displayMessage"; ToString prefixes it
 * with "Message: ".
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class DisplayMessageAction : UserAction 
    {
        public DisplayMessageAction(string id, string message) : base(id, message) {}
        public override string ToString()
        {
            return "Message: " + Message;
        }
        
        public override string Type => "displayMessage";
    }
}
