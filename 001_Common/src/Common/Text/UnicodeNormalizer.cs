/*
 * Wraps a native Unicode normalizer in ModelWrap.dll. The constructor creates a native handle for
 * the chosen NormalizationForm, Normalize passes strings through that handle, and the finalizer
 * destroys it. A static FormC instance, created once, serves DoNormalize.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Common.Text
{
	public class UnicodeNormalizer
	{
		#region native functions
		[DllImport("ModelWrap.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateUnicodeNormalizer")]
		private static extern IntPtr CreateUnicodeNormalizer(int form, uint lcid);

		[DllImport("ModelWrap.dll", CharSet = CharSet.Unicode, EntryPoint = "DestroyUnicodeNormalizer")]
		private static extern void DestroyUnicodeNormalizer(IntPtr ptrNorm);

		[DllImport("ModelWrap.dll", CharSet = CharSet.Unicode, EntryPoint = "Normalize")]
		private static extern IntPtr Normalize(IntPtr ptrNorm,string inStr, bool bFoldDigits);

		[DllImport("ModelWrap.dll", CharSet = CharSet.Unicode, EntryPoint = "FreeNormalizedString")]
		private static extern void FreeNormalizedString(IntPtr ptrStr);
		#endregion



		private NormalizationForm m_normalForm;
		public NormalizationForm NormalForm
		{
			get
			{
				return m_normalForm;
			}
		}
		private IntPtr Normalizer = IntPtr.Zero;

		public UnicodeNormalizer(NormalizationForm normForm)
		{
			m_normalForm = normForm;
			// Each supported form maps to its own integer code for the native constructor, and any
			// other value throws.
			switch (normForm)
			{
				case NormalizationForm.FormC:
					Normalizer = CreateUnicodeNormalizer(1, 0);
					break;
				case NormalizationForm.FormD:
					Normalizer = CreateUnicodeNormalizer(2, 0);
					break;
				case NormalizationForm.FormKC:
					Normalizer = CreateUnicodeNormalizer(5, 0);
					break;
				case NormalizationForm.FormKD:
						Normalizer = CreateUnicodeNormalizer(6, 0);
					break;
				default:
					throw new System.Exception("Unknown normalization methods");
			}
		}
		/// <summary>
		/// The native handle lives until this object is finalized.
		/// </summary>
		~UnicodeNormalizer()
		{
			DestroyUnicodeNormalizer(Normalizer);
		}
		public string Normalize(string sInput, bool bFoldDigits)
		{
			// Null or empty input returns an empty string without calling native code.
			if(string.IsNullOrEmpty(sInput))
				return "";

			IntPtr ptrRes = Normalize(Normalizer, sInput, bFoldDigits);
			
			// The native result is copied into a managed string before FreeNormalizedString
			// releases it. A null result returns the input unchanged.
			if(ptrRes!=IntPtr.Zero)
			{
				string sRes = Marshal.PtrToStringAuto(ptrRes);
				FreeNormalizedString(ptrRes);
				return sRes;
			}
			else
				return sInput;
		}
		public string Normalize(string sInput)
		{
			return Normalize(sInput, false);
		}

		/// <summary>
		/// Shared by both DoNormalize overloads, so they always normalize to FormC.
		/// </summary>
		static UnicodeNormalizer GlobalNormalizer;
		static UnicodeNormalizer()
		{
			GlobalNormalizer = new UnicodeNormalizer(NormalizationForm.FormC);
		}
		public static string DoNormalize(string sInput, bool bFoldDigits)
		{
			return GlobalNormalizer.Normalize(sInput, bFoldDigits);
		}
		public static string DoNormalize(string sInput)
		{
			return DoNormalize(sInput, false);
		}
	}
}
