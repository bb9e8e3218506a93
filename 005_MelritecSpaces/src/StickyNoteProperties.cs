/*
 * Describes a serializable record of a sticky note's text, colour and size that compares equal by
 * value.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces
{
    [Serializable]
    public class StickyNoteProperties : AdditionalWorkspaceProperties
    {
        [Serializable]
        public enum ColorSelection {yellow,blue,red,green}
        [Serializable]
        public enum Size{small, medium, large}
        public string text;
        public Color color;
        public Size size;
        public StickyNoteProperties()
        {}

        public StickyNoteProperties(string text, Color color, Size size)
        {
            // Only this constructor sets isInitialized; the parameterless one leaves it untouched.
            isInitialized = true;
            this.text = text;
            this.size = size;
            this.color = color;
        }
        
        public override bool Equals(object obj)
        {
            var item = obj as StickyNoteProperties;
            
            if (item == null)
            {
                return false;
            }
            
            // True only when text, colour and size all match; null or any other type gives false.
            return this.text == item.text && this.color.Equals(item.color) && this.size == item.size;
        }
        
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
