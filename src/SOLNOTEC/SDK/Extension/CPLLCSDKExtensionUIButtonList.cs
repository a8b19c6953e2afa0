using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of buttons on an owner, each an action the host invokes, named after the item and
    /// numbered from firstId.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner;
        protected readonly List<string> buttons = new List<string>();

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
        {
            this.owner = owner;
            for (int i = 0; i < number; i++)
            {
                string name = item + (firstId + i);
                buttons.Add(name);
                owner.Actions[name] = value => press(name);
            }
        }

        protected virtual void press(string name)
        {
        }
    }
}
