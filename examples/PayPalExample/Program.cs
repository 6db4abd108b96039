/*
 * Builds a buy-now form from the command-line arguments, prints its encoded text, then sends the
 * payment.
 */
using System;
using PayPalHelper;

namespace PayPalExample
{
	// Usage: PayPalExample BUTTON_ID SEED EMAIL [BUSINESS_EMAIL]
	public class Program
	{
		public static void Main(string[] args)
		{
			// A missing fourth argument becomes empty, which leaves the business email out of the
			// form.
			string sBusinessEmail = args.Length > 3 ? args[3] : string.Empty;
			PayPalBuyNow oBuyNow = new PayPalBuyNow(args[0], args[1], args[2], sBusinessEmail);
			Console.WriteLine(oBuyNow.ToString());
			oBuyNow.SendPayment();
		}
	}
}
