/*
 * Declares a two-argument delegate with no return value for this namespace.
 */
using System;


namespace Core.Mes.ServerFrameWork
{
    public delegate void Action<T1, T2>(T1 _t1, T2 _t2);
}
