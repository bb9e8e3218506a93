/*
 * Holds two small containers: a runtime list of expression controllers, which the constructor
 * starts empty, and a serializable eye expression that wraps an Expression together with a gizmo
 * and a reference index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public class RuntimeController
    {
        public List<IExpressionController> controllers;

        public RuntimeController()
        {
            controllers = new List<IExpressionController>();
        }
    }

    [System.Serializable]
    public class EyesExpression
    {
        [SerializeField] public Expression expData = new Expression();
        public EyeGizmo gizmo;
        public int referenceIdx;

        public EyesExpression(string name, bool inspFoldout = true)
        {
            expData.name = name;
            expData.inspFoldout = inspFoldout;
        }
    }
}
