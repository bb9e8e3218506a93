/*
 * A tool contract with two actions: use, and fully close.
 */
using UnityEngine;

public interface ITool
{
    void UseTool();
    void FullyCloseTool();
}
