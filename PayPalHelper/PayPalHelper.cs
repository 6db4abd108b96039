/*
 * Builds a URL-encoded form body for a hosted PayPal button from a button ID, a seed and e-mail
 * values, then posts it to PayPal in a visible Internet Explorer window. The constructor stores
 * the raw values through private setters. Each getter returns its value as an encoded form
 * fragment. ToString joins those fragments, and SendPayment posts the result to Url.
 */
using System;
using SHDocVw;

namespace PayPalHelper
{	
	public class PayPalBuyNow
	{
		private string buttonID = string.Empty;
		private string seed = string.Empty;
		private string email = string.Empty;
		private string businessEmail = string.Empty;

		#region Constructor
		public PayPalBuyNow(string sButtonID, string sSeed, string sEmail, string sBusinessEmail)
		{
			ButtonID = sButtonID;
			Seed = sSeed;
			EMail = sEmail;
			BusinessEmail = sBusinessEmail;
		}
		#endregion

		#region Properties
		private string Url
		{
			get
			{
				return "https://www.paypal.com/us/cgi-bin/webscr";
			}
		}

		private string Button
		{
			get
			{
				return "cmd=_s-xclick";
			}
		}

		/// <summary>
		/// The setter keeps the raw ID, but the getter yields the whole encoded field, so reading
		/// the property never returns what was set.
		/// </summary>
		private string ButtonID
		{
			get
			{
				return "&hosted_button_id=" + System.Net.WebUtility.UrlEncode(buttonID);
			}
			set
			{
				buttonID = value;
			}
		}
	
		private string Seed
		{
			get
			{
				return "&on0=Seed&os0=" + System.Net.WebUtility.UrlEncode(seed);
			}
			set
			{
				seed = value;
			}
		}

		private string EMail
		{
			get
			{
				return "&on1=e-Mail&os1=" + System.Net.WebUtility.UrlEncode(email);
			}
			set
			{
				email = value;
			}
		}

		private string BusinessEmail
		{
			get
			{
				return "&business_cs_email=" + System.Net.WebUtility.UrlEncode(businessEmail);
			}
			set
			{
				businessEmail = value;
			}
		}
		#endregion
	
		#region public methods
		public override string ToString()
		{
			string s;
			// Order matters: the form starts with the command field and each later fragment brings its
			// own leading "&". Values are URL-encoded, so an "&" or "=" inside one stays in its field.
			s = Button + ButtonID + Seed + EMail;
			// The business e-mail field is added only when a non-empty address was given; the
			// other fields are always sent, even when empty.
			if (businessEmail.Length > 0)
			{
				s += BusinessEmail;
			}
			return s;
		}

		public void SendPayment()
		{
			InternetExplorer dIE = null;
			try
			{
				object Nothing = null;
				object dUrl = Url;
				string dParams = ToString();
				// Header lines passed to Navigate2 end in CR LF.
				object dHeader = "Content-Type: application/x-www-form-urlencoded" + Convert.ToChar(13) + Convert.ToChar(10);
				// The form is URL-encoded, so it is plain ASCII.
				object dPost = System.Text.Encoding.ASCII.GetBytes(dParams);
				dIE = new InternetExplorer();
				dIE.Visible = true;
				// Passing post data with this header makes the browser send a form POST; the null
				// flags and target frame arguments leave those options unset.
				dIE.Navigate2(ref dUrl, ref Nothing, ref Nothing, ref dPost, ref dHeader);
			}
			catch (Exception exc)
			{
				// Failures are only written to the console, and the caller gets no error.
				Console.WriteLine(exc.Message);
			}
		}

		/// <summary>
		/// Joins pairs as name=value separated by "&amp;", with none before the first; values are
		/// appended as given, without encoding. An empty array yields an empty string.
		/// </summary>
		private static string paramsToString(Param[] oParams)
		{
			string dParams = string.Empty;
			foreach (Param p in oParams)
			{
				if (dParams.Length > 0)
				{
					dParams += "&";
				}
				dParams += p.Name + "=" + p.Value;
			}
			return dParams;
		}
		#endregion

	}
	public struct Param
	{
		public string Name;
		public string Value;
	}
}//namespace
