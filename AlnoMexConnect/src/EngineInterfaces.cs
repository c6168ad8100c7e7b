/*
 * Clock, transport and trigger-reading contracts; ISeriesTriggers is disposable, so its holder
 * must dispose it.
 */
using System;

internal interface IEngineClock
{
    long Now { get; }
    void Wait(int ms);
}

internal interface IEngineTransport
{
    byte[] Send(int value, int index, byte[] payload);
}

internal interface ISeriesTriggers : IDisposable
{
    SeriesLimits Read(int mask);
    SeriesLimits[] ReadBoth();
    void Start(int mask);
}
