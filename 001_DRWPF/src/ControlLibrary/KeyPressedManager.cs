using System;
using System.Collections.Generic;
using System.Windows.Input;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// The program's keyboard shortcuts: handlers registered by key (or typed character) and
	/// modifiers, fired by the main window's key events. While suppressed (a child window is open,
	/// the program is busy, or a mode blocks the keyboard), only DisableAllKeysExcept gets through.
	/// </summary>
	public static class KeyPressedManager
	{
		/// <summary>
		/// Each Suppress = true (or Push(true)) is paired with one RollBack.
		/// </summary>
		public static SuppressionStateHolder suppress = new SuppressionStateHolder(false);

		/// <summary>
		/// The one key combination still handled while suppressed; null lets none through.
		/// </summary>
		public static KeyCombination? DisableAllKeysExcept;

		static readonly Dictionary<Tuple<Key, ModifierKeys>, Action> keyDown = new Dictionary<Tuple<Key, ModifierKeys>, Action>();
		static readonly Dictionary<Tuple<Key, ModifierKeys>, Action> keyUp = new Dictionary<Tuple<Key, ModifierKeys>, Action>();
		static readonly Dictionary<Tuple<char, ModifierKeys>, Action> textInput = new Dictionary<Tuple<char, ModifierKeys>, Action>();

		public static void Register_KeyDown(Key key, ModifierKeys modifiers, Action handler)
		{
			Register(keyDown, Tuple.Create(key, modifiers), handler);
		}

		public static void Register_KeyUp(Key key, ModifierKeys modifiers, Action handler)
		{
			Register(keyUp, Tuple.Create(key, modifiers), handler);
		}

		public static void Register_TextInput(char c, ModifierKeys modifiers, Action handler)
		{
			Register(textInput, Tuple.Create(c, modifiers), handler);
		}

		static void Register<T>(Dictionary<T, Action> handlers, T combination, Action handler)
		{
			Action existing;
			handlers[combination] = handlers.TryGetValue(combination, out existing) ? existing + handler : handler;
		}

		public static void OnKeyDown(KeyEventArgs e)
		{
			Key key = e.Key == Key.System ? e.SystemKey : e.Key;
			e.Handled |= Fire(keyDown, key, c => c.key == key);
		}

		public static void OnKeyUp(KeyEventArgs e)
		{
			Key key = e.Key == Key.System ? e.SystemKey : e.Key;
			e.Handled |= Fire(keyUp, key, c => c.key == key);
		}

		public static void OnTextInput(TextCompositionEventArgs e)
		{
			if (e.Text == null || e.Text.Length != 1)
				return;
			char typed = e.Text[0];
			e.Handled |= Fire(textInput, typed, c => c.C == typed);
		}

		static bool Fire<T>(Dictionary<Tuple<T, ModifierKeys>, Action> handlers, T pressed, Func<KeyCombination, bool> isTheException)
		{
			ModifierKeys modifiers = Keyboard.Modifiers;
			if (suppress.Suppress && !(DisableAllKeysExcept.HasValue && isTheException(DisableAllKeysExcept.Value)
				&& DisableAllKeysExcept.Value.Modifiers == modifiers))
				return false;
			Action handler;
			if (!handlers.TryGetValue(Tuple.Create(pressed, modifiers), out handler))
				return false;
			handler();
			return true;
		}
	}
}
