/*
 * Raise calls each listener in the order it was added. It loops over a copy, so a listener that
 * adds or removes listeners does not break the loop; such a change takes effect from the next
 * Raise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Event assets: Raise tells every listener registered on the asset.
public class Evento : ScriptableObject
{
    public List<Action> oyentes = new List<Action>();

    public void Raise()
    {
        foreach (Action oyente in oyentes.ToArray()) oyente();
    }
}

public class EventoTexto : ScriptableObject
{
    public List<Action<string>> oyentes = new List<Action<string>>();

    public void Raise(string texto)
    {
        foreach (Action<string> oyente in oyentes.ToArray()) oyente(texto);
    }
}
