using System;
using System.Collections.Generic;

namespace Transitions
{
    // The calls of the dot-net-transitions library the restore window makes; the properties take their final value at once.
    public interface ITransitionType
    {
    }

    public class TransitionType_Linear : ITransitionType
    {
        public TransitionType_Linear(int iTransitionTime)
        {
        }
    }

    public class TransitionType_EaseInEaseOut : ITransitionType
    {
        public TransitionType_EaseInEaseOut(int iTransitionTime)
        {
        }
    }

    public class Transition
    {
        public class Args : EventArgs
        {
        }

        private readonly List<KeyValuePair<object, KeyValuePair<string, object>>> _properties = new List<KeyValuePair<object, KeyValuePair<string, object>>>();

        public Transition(ITransitionType transitionMethod)
        {
        }

        public void add(object target, string strPropertyName, object destinationValue)
        {
            _properties.Add(new KeyValuePair<object, KeyValuePair<string, object>>(target, new KeyValuePair<string, object>(strPropertyName, destinationValue)));
        }

        public void run()
        {
            foreach (var p in _properties)
                p.Key.GetType().GetProperty(p.Value.Key).SetValue(p.Key, p.Value.Value, null);
        }
    }
}
