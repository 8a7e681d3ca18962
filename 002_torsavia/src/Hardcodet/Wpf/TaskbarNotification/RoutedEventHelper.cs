/*
 * Forwards raising, subscribing and unsubscribing routed events to whichever of UIElement or
 * ContentElement the target is, since DependencyObject itself has none of these methods.
 */
using System;
using System.Windows;

namespace Hardcodet.Wpf.TaskbarNotification
{
	internal static class RoutedEventHelper
	{
		internal static void RaiseEvent(DependencyObject target, RoutedEventArgs args)
		{
			// Any other DependencyObject, and null, matches neither pattern, so the call does
			// nothing; AddHandler and RemoveHandler behave the same way.
			if (target is UIElement ui_element)
			{
				ui_element.RaiseEvent(args);
			}
			else if (target is ContentElement content_element)
			{
				content_element.RaiseEvent(args);
			}
		}

		internal static void AddHandler(DependencyObject element, RoutedEvent routedEvent, Delegate handler)
		{
			if (element is UIElement ui_element)
			{
				ui_element.AddHandler(routedEvent, handler);
			}
			else if (element is ContentElement content_element)
			{
				content_element.AddHandler(routedEvent, handler);
			}
		}

		internal static void RemoveHandler(DependencyObject element, RoutedEvent routedEvent, Delegate handler)
		{
			if (element is UIElement ui_element)
			{
				ui_element.RemoveHandler(routedEvent, handler);
			}
			else if (element is ContentElement content_element)
			{
				content_element.RemoveHandler(routedEvent, handler);
			}
		}
	}
}
