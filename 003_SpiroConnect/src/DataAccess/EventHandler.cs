/*
 * Generic event delegate passing a sender and a typed argument.
 */
using System;

namespace SpiroConnect.DataAccess
{
	public delegate void EventHandler<TEventArgs>(object sender, TEventArgs e);
}
