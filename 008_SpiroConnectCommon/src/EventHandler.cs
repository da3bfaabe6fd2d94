/*
 * Generic event delegate with no constraint on its argument type, so int or list payloads can be
 * event data.
 */
using System;

namespace SpiroConnect.Common
{
	public delegate void EventHandler<TEventArgs>(Object sender, TEventArgs e);
}
