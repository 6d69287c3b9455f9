using System;
namespace DRAROTIX.DirectoryServices
{
	/// <summary>
	/// These are the special characters that the LdapUtility can deal with.  They are TAKEN from the Sun Directory Server LDAP Filter Comparison table.
	/// </summary>
	/// <remarks>
	/// This article explains how the CORRECT SYNTAX of the filter as well as the ESCAPED characters.  
	/// http://docs.sun.com/source/816-5606-10/planning.fm7.html#14654
	/// Excerpt from that article:
	///	Other characters in the attribute value must be represented either by a 
	///	normal character or a backslash character combined with the two-digit 
	///	hexadecimal representation of the character.  For example, if a particular 
	///	value contained an asterisk, a valid search filter would be:
	/// (cn=star \2a value)
	///	Special Characters that Must be Represented with Backslashes
	///	Character
	///	Represented as ...
	///
	///	Asterisk (*)
	///	\2a
	///
	///	Left parenthesis (()
	///	\28
	///
	///	Right parenthesis ())
	///	\29
	///
	///	Backslash (\)
	///	\5c
	///
	///	NULL
	///	\00
	/// </remarks>
	[Serializable]
	[FlagsAttribute()]
	public enum EscapeChars:int
	{
		/// <summary>
		/// No escapeable characters
		/// </summary>
		None = 0,
		/// <summary>
		/// The standard control characters (* \ ( ))
		/// </summary>
		ControlChars	= 1,
		/// <summary>
		/// The Chars that are not multibyte, but require escaping.  (\00)
		/// </summary>
		SpecialChars	= 2,
		/// <summary>
		/// Multibyte chars that are not asterisks.
		/// </summary>
		MultibyteChars	= 4
	}
}
