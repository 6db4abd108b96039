/*
 * Checks the buy-now form. ToString URL-encodes each value into a fixed field order and drops an
 * empty business email. SendPayment's console output shows the form posted as ASCII to the webscr
 * URL. A null business email instead prints an error message and never navigates. Capturing the
 * console requires the tests to run one at a time.
 */
using System;
using System.IO;
using PayPalHelper;
using Xunit;

// Tests that read the console must not share it with tests running beside them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class PayPalBuyNowTests
	{
		/// <summary>
		/// Swaps a StringWriter in for Console.Out while the action runs. The finally restores the
		/// old writer even if the action throws, so later tests still print normally.
		/// </summary>
		private static string consoleOf(Action action)
		{
			TextWriter oOut = Console.Out;
			StringWriter oWriter = new StringWriter();
			Console.SetOut(oWriter);
			try
			{
				action();
			}
			finally
			{
				Console.SetOut(oOut);
			}
			return oWriter.ToString();
		}

		[Fact]
		public void ToStringBuildsTheFormAndLeavesAnEmptyBusinessEmailOut()
		{
			Assert.Equal("cmd=_s-xclick&hosted_button_id=B&on0=Seed&os0=S&on1=e-Mail&os1=E&business_cs_email=X", new PayPalBuyNow("B", "S", "E", "X").ToString());
			Assert.Equal("cmd=_s-xclick&hosted_button_id=B&on0=Seed&os0=S&on1=e-Mail&os1=E", new PayPalBuyNow("B", "S", "E", "").ToString());
			// The escaping turns '+' into %2B, '&' into %26, '=' into %3D and '@' into %40, so a
			// value cannot break into extra fields.
			Assert.Equal("cmd=_s-xclick&hosted_button_id=B&on0=Seed&os0=S%2B1&on1=e-Mail&os1=a%26b%3Dc%40x", new PayPalBuyNow("B", "S+1", "a&b=c@x", "").ToString());
		}

		[Fact]
		public void SendPaymentPostsTheFormAsAsciiToWebscr()
		{
			string sOutput = consoleOf(() => new PayPalBuyNow("B", "S\u00e9", "E", "X").SendPayment());

			Assert.Contains("URL: https://www.paypal.com/us/cgi-bin/webscr" + Environment.NewLine, sOutput);
			Assert.Contains("Headers: Content-Type: application/x-www-form-urlencoded", sOutput);
			// 'é' goes out as %C3%A9, its escaped UTF-8 bytes, so the ASCII post data loses
			// nothing.
			Assert.Contains("PostData: cmd=_s-xclick&hosted_button_id=B&on0=Seed&os0=S%C3%A9&on1=e-Mail&os1=E&business_cs_email=X" + Environment.NewLine, sOutput);
		}

		[Fact]
		public void SendPaymentWithANullBusinessEmailWritesTheErrorInsteadOfThrowing()
		{
			string sOutput = consoleOf(() => new PayPalBuyNow("B", "S", "E", null).SendPayment());

			// Only the exception's message text is checked, which shows SendPayment catches the
			// error and writes it out.
			Assert.Contains(new NullReferenceException().Message, sOutput);
			Assert.DoesNotContain("Navigate2", sOutput);
		}
	}
}
