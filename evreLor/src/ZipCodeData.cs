/*
 * Looks up a zip code's primary record in SQL Server and caches each found row by trimmed code;
 * setting ZipCode queries only uncached codes, and GetField reads columns from the current code's
 * cached row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

namespace evreLor
	{
	class ZipCodeData:IDisposable
		{
		readonly SqlConnection _cn;
		readonly SqlCommand _cm;

		public void Dispose()
			{
			_cn.Dispose();
			_cm.Dispose();
			}

		string _ZipCode = "";
		/// <summary>
		/// Holds only codes that returned a row, so an unmatched code is queried again whenever it
		/// is set.
		/// </summary>
		readonly Dictionary<string, DataRow> dctCache = [];

		public ZipCodeData()
			{
			_cn=new("Server=sqlhost.example; Database=Common; Integrated Security=SSPI;MultipleActiveResultSets=True;TrustServerCertificate=True;");
			_cn.Open();
			_cm=new("Select * From dbo.[ZipCodes] Where [PrimaryRecord]='P' And [ZipCode]=@ZipCode",_cn);
			_cm.Parameters.Add("@ZipCode",SqlDbType.VarChar,10);
			}


		public string ZipCode
			{
			get=>_ZipCode;
			set
				{
				_ZipCode=value.Trim();
				if(!String.IsNullOrWhiteSpace(_ZipCode) && !dctCache.ContainsKey(_ZipCode))
					{
					_cm.Parameters["@ZipCode"].Value=_ZipCode;
					using SqlDataAdapter da=new(_cm);
					using DataSet ds=new();
					da.Fill(ds);
					if(ds.Tables.Count>0 && ds.Tables[0].Rows.Count>0)
						{
						DataRow dr=ds.Tables[0].Rows[0];
						dctCache.Add(_ZipCode,dr);
						}
					}
				}
			}

		/// <summary>
		/// Yields an empty string when the current code is blank or uncached.
		/// </summary>
		string GetField(string fldName) { return (string.IsNullOrWhiteSpace(_ZipCode) || !dctCache.ContainsKey(_ZipCode)) ? string.Empty:Convert.ToString(dctCache[_ZipCode][fldName]) ?? string.Empty; }

		}
	}
