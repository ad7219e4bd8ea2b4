using System;

namespace AldeVik.Handshake
{
	/// <summary>
	/// 秒以下1/10を切り捨てた値を保持します
	/// </summary>
	public class Time
	{
		/// <summary>
		/// The whole time is kept as one millisecond count, and every getter derives from it.
		/// </summary>
		private Int32 _milliSecond;

		/// <summary>
		/// デフォルトコンストラクタです。 分秒は0となります。
		/// </summary>
		public Time()
		{ }

		/// <summary>
		/// 分秒指定してTime構造体を作成するコンストラクタです
		/// </summary>
		/// <param name="dMinute">分</param>
		/// <param name="bySecond">秒</param>
		public Time(Int16 dMinute, byte bySecond)
		{
			try
			{
				this._milliSecond = (dMinute * 60 + bySecond) * 1000;
			}
			catch (Exception) { }
		}
		/// <summary>
		/// Time構造体の初期値を取得します
		/// </summary>
		public static Time Empty
		{
			get { return new Time(); }
		}
		/// <summary>
		/// 分を取得します
		/// </summary>
		public Int16 Minute
		{
			get
			{
				Int32 min = this._milliSecond / 1000 / 60;
				return (Int16)min;
			}
		}
		/// <summary>
		/// 秒を取得します
		/// </summary>
		public byte Second
		{
			get
			{
				Int32 sec = this._milliSecond / 1000 % 60;
				return (byte)sec;
			}
		}
		/// <summary>
		/// 秒以下１桁を取得します
		/// </summary>
		public byte DecimusSecond
		{
			get
			{
				// Any remainder below 100 ms is dropped, so 754567 ms reads as 12:34.5.
				Int32 decimus = this._milliSecond / 100 % 10;
				return (byte)decimus;
			}
		}
		/// <summary>
		/// ミリ秒を取得します
		/// </summary>
		protected Int32 MilliSecond
		{
			get { return this._milliSecond; }
		}
		/// <summary>
		/// 分、秒、秒以下１桁の値をリセットを行います
		/// </summary>
		/// <param name="dMinute">分</param>
		/// <param name="bySecond">秒</param>
		/// <param name="byDecimusSecond">秒以下１桁</param>
		public void Reset(Int16 dMinute, byte bySecond, byte byDecimusSecond)
		{
			try
			{
				this._milliSecond = (dMinute * 60 + bySecond) * 1000 + byDecimusSecond * 100;
			}
			catch (Exception) { }
		}
		/// <summary>
		///  BCD時刻を10進数に変換してセットします
		/// </summary>
		/// <param name="byTime">BCD時刻</param>
		internal void Reset(byte[] byTime)
		{
			try
			{
				// The layout is packed BCD with one digit per nibble: byte[1] holds minute
				// hundreds and tens, the high nibble of byte[2] holds minute units, the low nibble
				// of byte[2] and the high nibble of byte[3] hold the seconds, and the low nibble
				// of byte[3] holds tenths. byte[0] is never read. Nibbles above 9 are not
				// rejected.
				Int32 d10Minute;	// 10進数換算値　分
				Int32 d10Second;	// 10進数換算値　秒
				Int32 d10DecimusSec;// 10進数換算値　秒以下

				// 分を10進数に変換
				d10Minute = (byTime[1] & 0xf0) >> 4;
				d10Minute *= 100;
				d10Minute += (byTime[1] & 0x0f) * 10;
				d10Minute += (byTime[2] & 0xf0) >> 4;
				// 秒を10進数に変換
				d10Second = (byTime[2] & 0x0f) * 10;
				d10Second += (byTime[3] & 0xf0) >> 4;
				// 秒以下１桁を10進数に変換
				d10DecimusSec = byTime[3] & 0x0f;

				// For example, bytes 0x01 0x23 0x45 give 12 min 34 s 5 tenths, so
				// (12*60+34)*1000+500 = 754500 ms. If the array has fewer than 4 bytes, the
				// exception is caught and the earlier value is kept.
				this._milliSecond = (d10Minute * 60 + d10Second) * 1000 + d10DecimusSec * 100;
			}
			catch (Exception) { }
		}
		/// <summary>
		/// 文字列取得
		/// </summary>
		/// <returns>000:00.0形式の文字列</returns>
		public override string ToString()
		{
			try
			{
				// d3 pads the minutes to three digits, and minutes above 999 print with more
				// digits.
				return string.Format("{0:d3}:{1:d2}.{2:d}", Minute, Second, DecimusSecond);
			}
			catch (Exception) { }
			return "000:00.0";
		}
		/// <summary>
		/// ミリ秒を加算します
		/// </summary>
		/// <param name="dMilliSecond">加算するミリ秒</param>
		public void Increase(int dMilliSecond)
		{
			try
			{
				this._milliSecond += dMilliSecond;
			}
			catch (Exception) { }
		}
		/// <summary>
		/// ミリ秒を減算します（0未満は0）
		/// </summary>
		/// <param name="dMilliSecond">減算するミリ秒</param>
		public void Decrease(int dMilliSecond)
		{
			try
			{
				this._milliSecond -= dMilliSecond;
				// A result below zero is clamped to 0.
				if (this._milliSecond < 0)
				{
					this._milliSecond = 0;
				}
			}
			catch (Exception) { }
		}
		/// <summary>値が等しいかどうか判別する</summary>
		/// <param name="obj">値</param>
		/// <returns>等しければ true、等しくなければ false を返す。</returns>
		public override bool Equals(object obj)
		{
			try
			{
				if (obj is Time)
				{
					Time time = (Time)obj;
					if (this._milliSecond == time._milliSecond)
						return true;
				}
			}
			catch (Exception) { }
			return false;
		}
		/// <summary>値が等しいかどうか判別する</summary>
		/// <param name="obj1">値</param>
		/// <param name="obj2">値</param>
		/// <returns>等しければ true、等しくなければ false を返す。</returns>
		public static new bool Equals(object obj1, object obj2)
		{
			if(obj1 is Time && obj2 is Time)
			{
				Time time1 = (Time)obj1;
				Time time2 = (Time)obj2;
				return time1.Equals(time2);
			}
			// If either side is not a Time, this falls back to reference or null equality.
			return object.Equals(obj1, obj2);
		}
		/// <summary>ハッシュコードを返す</summary>
		/// <returns>ハッシュコード</returns>
		public override int GetHashCode()
		{
			// Equalsと同じくミリ秒の値からハッシュコードを求める
			return this._milliSecond.GetHashCode();
		}
		/// <summary>値が大きいかどうか判別する</summary>
		/// <param name="t1">値</param>
		/// <param name="t2">値</param>
		/// <returns>t1がt2より大きい場合 true、それ以外は false を返す。</returns>
		public static bool operator >(Time t1, Time t2)
		{
			if (t1 == null)
				throw new ArgumentNullException("obj1");
			if (t2 == null)
				throw new ArgumentNullException("obj2");
			if (t1._milliSecond > t2._milliSecond)
			{
				return true;
			}
			return false;
		}
		/// <summary>値が小さいかどうか判別する</summary>
		/// <param name="t1">値</param>
		/// <param name="t2">値</param>
		/// <returns>t1がt2より小さい場合 true、それ以外は false を返す。</returns>
		public static bool operator <(Time t1, Time t2)
		{
			if (t1 == null)
				throw new ArgumentNullException("obj1");
			if (t2 == null)
				throw new ArgumentNullException("obj2");
			if (t1._milliSecond < t2._milliSecond)
			{
				return true;
			}
			return false;
		}
		/// <summary>値が等しいかどうか判別する</summary>
		/// <param name="t1">値</param>
		/// <param name="t2">値</param>
		/// <returns>t1とt2が等しい場合 true、それ以外は false を返す。</returns>
		public static bool operator ==(Time t1, Time t2)
		{
			// The casts to object keep these null checks from calling this operator again.
			if((object)t1 != null && (object)t2 != null)
				return Equals(t1, t2);
			else
				return object.Equals(t1, t2);
		}
		/// <summary>値が等しくないかどうか判別する</summary>
		/// <param name="t1">値</param>
		/// <param name="t2">値</param>
		/// <returns>t1とt2が値が等しくない場合 true、等しい場合 falseを返す。</returns>
		public static bool operator !=(Time t1, Time t2)
		{
			return !(t1 == t2);
		}
		/// <summary>値が大きいか、等しいかを判別する</summary>
		/// <param name="t1">値</param>
		/// <param name="t2">値</param>
		/// <returns>t1がt2以上かどうか</returns>
		public static bool operator >=(Time t1, Time t2)
		{
			if (t1 == null)
				throw new ArgumentNullException("obj1");
			if (t2 == null)
				throw new ArgumentNullException("obj2");
			// The == operator goes through Equals, so equal millisecond counts count as equal
			// here.
			if (t1 == t2)
			{
				return true;
			}
			if (t1 > t2)
			{
				return true;
			}
			return false;
		}
		/// <summary>値が小さいか、等しいかを判別する</summary>
		/// <param name="t1">値</param>
		/// <param name="t2">値</param>
		/// <returns>t1がt2以下かどうか</returns>
		public static bool operator <=(Time t1, Time t2)
		{
			if (t1 == null)
				throw new ArgumentNullException("obj1");
			if (t2 == null)
				throw new ArgumentNullException("obj2");
			if (t1 == t2)
			{
				return true;
			}
			if (t1 < t2)
			{
				return true;
			}
			return false;
		}

		/// <summary>値をコピー(クローン)したクラスを作成する</summary>
		/// <returns>作成されたクラス</returns>
		public Time Copy()
		{
			Time newTime = new Time();
			newTime._milliSecond = this._milliSecond;
			return newTime;
		}

		/// <summary>除算を行う</summary>
		/// <param name="divisor">除数</param>
		/// <returns>除算結果</returns>
		public Time Divide(int divisor)
		{
			if (divisor < 1)
				throw new ArgumentException();
			
			Time newTime = new Time();
			// 秒・小数点時刻切り捨て
			newTime._milliSecond = this.MilliSecond / divisor;
			return newTime;
		}
		/// <summary>積算を行う</summary>
		/// <param name="multiplier">乗数</param>
		/// <returns>積算結果</returns>
		public Time Multiply(int multiplier)
		{
			// A multiplier of 0 is allowed and gives zero time.
			if(multiplier < 0)
				throw new ArgumentException();

			Time newTime = new Time();
			try
			{
				newTime._milliSecond = this._milliSecond * multiplier;
			}
			catch (Exception) { }
			return newTime;
		}
	}
}
