/*
 * Carries two PushRequest values, view and form, which Json.NET fills through the marked
 * constructor.
 */
using Newtonsoft.Json;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    public class FormEvent
    {
        public PushRequest view;
        public PushRequest form;

        [JsonConstructor]
        public FormEvent(PushRequest view, PushRequest form)
        {
            this.view = view;
            this.form = form;
        }
    }
}
