/*
 * Coordinates mutually exclusive actor widgets with reactor widgets. Pressing an actor forces it
 * on and every other actor off, and only the current Actor's commands are passed on to the
 * reactors. AddWidget sorts widgets into the two roles by their sync type and links them back
 * through AddToSyncGroup, and TurnOnFirst picks the starting actor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaRo;

using SoldeVo;
using SoldeVo.Enums;
using DrataTra;


namespace MivaZo.ComponentViewModels.Widgets
{
    public class SyncGroupViewModel
    {
        public int SyncGroupId { get; set; }

        public List<FunctionalWidgetViewModel> Actors { get; set; }
        public List<FunctionalWidgetViewModel> Reactors { get; set; }
        /// <summary>
        /// The actor currently forced on; null until one is pressed or chosen by TurnOnFirst.
        /// </summary>
        public FunctionalWidgetViewModel Actor { get; set; }

        public SyncGroupViewModel()
        {
            Actors = new List<FunctionalWidgetViewModel>();
            Reactors = new List<FunctionalWidgetViewModel>();
        }

        public void AddActor(FunctionalWidgetViewModel actor)
        {
            if (!Actors.Contains(actor))
            {
                Actors.Add(actor);
            }
        }

        void AddReactor(FunctionalWidgetViewModel reactor)
        {
            if (!Reactors.Contains(reactor))
            {
                Reactors.Add(reactor);
            }
        }

        public void ActorPressed(FunctionalWidgetViewModel actor)
        {
            // Pressing the current actor again does nothing, so its state request is not repeated.
            if (actor == Actor) 
			{ 
				return; 
			}

            foreach (FunctionalWidgetViewModel wvmActor in Actors)
            {
                wvmActor.IsForcedOn = actor == wvmActor;
                wvmActor.IsForcedOff = wvmActor.IsForcedOn == false;
            }

            Actor = actor;
			// Actor is updated before the state request, so IssueCommand accepts this widget's
			// commands from then on.
			actor.RequestState();
        }

        public void AddWidget(WidgetViewModel cachedWidget)
        {
            FunctionalWidgetViewModel functionalWidget = cachedWidget as FunctionalWidgetViewModel;
            if (functionalWidget != null)
            {
                switch (functionalWidget.Widget.GroupSyncType())
                {
                	case GroupSyncTypeEnum.Actor:
                        AddActor(functionalWidget);
                        functionalWidget.AddToSyncGroup(this);
                        break;
                    
                	case GroupSyncTypeEnum.Reactor:
                        AddReactor(functionalWidget);
                        functionalWidget.AddToSyncGroup(this);
                        break;

                    // Widgets of any other sync type, and widgets that are not
                    // FunctionalWidgetViewModel, are ignored.
                    default:
                        break;
                }
            }
        }

        public void IssueCommand(FunctionalWidgetViewModel actor, ActionCommand command)
        {
            // Commands from any actor other than the current one are dropped.
            if (Actor == actor)
            {
                foreach (FunctionalWidgetViewModel reactor in Reactors)
                {
                    reactor.ParseCoachCommand(command);
                }
            }
        }

        public void TurnOnFirst()
        {
            // Cleared first so the loop picks the first displayed actor; if none is displayed,
            // Actor stays null and every actor ends forced off.
            Actor = null;

            foreach (FunctionalWidgetViewModel actor in Actors)
            {
                //find our first displayed actor to default it.
                if (Actor == null && actor.IsDisplayed)
                {
                    Actor = actor;
                    Actor.IsForcedOn = true;
                    Actor.IsForcedOff = false; //just for visual Reactors

                }
                else
                {
                    actor.IsForcedOff = true;
                    actor.IsForcedOn = false;
                }
                
            }
        }
    }
}
