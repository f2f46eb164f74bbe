/*
 * Hooks the UI_* handlers to six PowerPoint application events, or unhooks them. The shared
 * eventHandlersAdded flag keeps the two calls paired: AddAllEvents hooks once until
 * RemoveAllEvents clears the flag, and the reverse. Both return at once while application is null,
 * so events can only be hooked once the application object is set.
 */
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ClientPowerPoint
{
    public static partial class Core
    {
        /// <summary>
        /// Hooks the UI_* handlers to the PowerPoint application events. Called again while they
        /// are hooked (the handlers that save remove and re-add them around their own save), it
        /// adds nothing.
        /// </summary>
        public static void AddAllEvents()
        {
            // Without this check, a second call would add every handler again, and each event
            // would then run its handler twice, so one save would be handled twice.
            if (eventHandlersAdded || application == null)
            {
                return;
            }
            application.NewPresentation += new PowerPoint.EApplication_NewPresentationEventHandler(UI_NewPresentation);
            application.PresentationSave += new PowerPoint.EApplication_PresentationSaveEventHandler(UI_PresentationSave);
            application.PresentationOpen += new PowerPoint.EApplication_PresentationOpenEventHandler(UI_PresentationOpen);
            application.PresentationBeforeClose += new PowerPoint.EApplication_PresentationBeforeCloseEventHandler(UI_PresentationClose);
            application.WindowSelectionChange += new PowerPoint.EApplication_WindowSelectionChangeEventHandler(UI_WindowSelectionChange);
            application.WindowActivate += new PowerPoint.EApplication_WindowActivateEventHandler(UI_WindowActivate);
            eventHandlersAdded = true;
        }

        /// <summary>
        /// Unhooks the handlers AddAllEvents hooked.
        /// </summary>
        public static void RemoveAllEvents()
        {
            if (!eventHandlersAdded || application == null)
            {
                return;
            }
            // Each removal builds a new delegate, but delegates to the same static method compare
            // equal, so -= finds and removes the one AddAllEvents added.
            application.NewPresentation -= new PowerPoint.EApplication_NewPresentationEventHandler(UI_NewPresentation);
            application.PresentationSave -= new PowerPoint.EApplication_PresentationSaveEventHandler(UI_PresentationSave);
            application.PresentationOpen -= new PowerPoint.EApplication_PresentationOpenEventHandler(UI_PresentationOpen);
            application.PresentationBeforeClose -= new PowerPoint.EApplication_PresentationBeforeCloseEventHandler(UI_PresentationClose);
            application.WindowSelectionChange -= new PowerPoint.EApplication_WindowSelectionChangeEventHandler(UI_WindowSelectionChange);
            application.WindowActivate -= new PowerPoint.EApplication_WindowActivateEventHandler(UI_WindowActivate);
            // Clearing the flag lets the next AddAllEvents hook the handlers again.
            eventHandlersAdded = false;
        }
    }
}
