/*
 * Turns a meter frame into a list of labelled, rendered data records, plus a note and a parsed
 * flag. ParseFrame copies the frame into a zero-padded buffer, reads the header layout with
 * ReadHeader and rejects frames whose decryption status says the payload can't be read. It then
 * picks one path: the generic DIF/VIF walk in ParseGeneric, one of several fixed-layout compact
 * decoders keyed on header type and manufacturer id, or expansion of a compact frame through an
 * OmsCompactCache learned from earlier full frames. Each record is built in a Rec, classified by
 * Dispatch and the VIF tables into a data type, exponent and render mode, and turned into numbers
 * by ArrangeData. ToRecord then renders text, preferring exact decimal digits from integer or BCD
 * data and falling back to a culture-independent float formatter.
 */
namespace ZTerminal.Modules;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

public static class OmsRecords
{
	/// <summary>
	/// MaxXife limits how many DIFE or VIFE bytes are stored per record; further ones are still
	/// consumed but dropped. DataCap is the size of each record's data buffer, so longer fields are
	/// cut to 16 bytes.
	/// </summary>
	const int Filler2F = 0x2F, ExtBit = 0x80, StorageBit = 0x40, FunctionMask = 0x30, DataFieldSf = 0x0F, MaxXife = 4, DataCap = 16;
	const ushort ApatorManid = 0x05B8;
	/// <summary>
	/// Paired with the 0x05B8 manufacturer id in ParseGeneric: from that id a VIF of 0x94 is read
	/// as 0x14 and the byte after it is skipped.
	/// </summary>
	const int ApatorWrongVif = 0x94;
	const int FfSpecial = 0, FfInstantaneous = 1, FfMaximum = 2, FfMinimum = 3, FfErrorState = 4;
	const int FmtBcd = 0, FmtInt = 1, FmtFloat = 2, FmtBool = 3, FmtVariable = 6, FmtSpecial = 7, FmtNoData = 8;
	/// <summary>
	/// Bit flags kept in Rec.Flags. VfNeg marks a negative BCD value, VfInvalid a BCD field with a
	/// non-digit nibble, and VfLvarNeg a negative BCD length byte (0xD0-0xD9) in the
	/// variable-length form.
	/// </summary>
	const byte VfNeg = 1, VfInvalid = 2, VfLvarNeg = 4;
	/// <summary>
	/// Render modes chosen during classification. RenderValue switches on them, and RenderNone
	/// produces an empty string.
	/// </summary>
	const int RenderNone = 0, RenderNumeric = 1, RenderDateTime = 2, RenderVariable = 3, RenderFloat0 = 4, RenderApatorDt = 5;
	/// <summary>
	/// ValueStringCap bounds the exact-digit text built by WriteExactDigits. ScalerNotPow10 is the
	/// sentinel ScalerPow10 returns for exponents outside -9..9.
	/// </summary>
	const int ValueStringCap = 33, ScalerNotPow10 = 99;
	/// <summary>
	/// Indexed by Rec.Function, 0-4.
	/// </summary>
	static readonly string[] FunctionNames = { "SPECIAL FUNC.", "INSTANTANEOUS", "MAXIMUM", "MINIMUM", "ERROR STATE" };
	/// <summary>
	/// Indexed by Rec.DataType. Entry positions must stay aligned with the Dt constants below,
	/// since ToRecord looks labels up by number.
	/// </summary>
	static readonly string[] DataTypeNames = { "SPECIAL_FUNC", "ENERGY Wh", "ENERGY kJ", "VOLUME l", "MASS kg", "POWER W", "POWER kJ/h", "VOL. FLOW l/h", "VOL. FLOW l/min", "VOL. FLOW ml/s", "MASS FLOW kg/h", "FLOW TEMP C", "RETURN TEMP C", "TEMP DIFF mK", "EXT. TEMP C", "PRESSURE mbar", "ON TIME (sec)", "ON TIME (min)", "ON TIME (hr)", "ON TIME (day)", "OPER. TIME (sec)", "OPER. TIME (min)", "OPER. TIME (hr)", "OPER. TIME (day)", "AVR. DUR. (sec)", "AVR. DUR. (min)", "AVR. DUR. (hr)", "AVR. DUR. (day)", "ACT. DUR. (sec)", "ACT. DUR. (min)", "ACT. DUR. (hr)", "ACT. DUR. (day)", "DUR. OF LAST CUM. (hr)", "DUR. OF LAST CUM. (day)", "DUR. OF LAST CUM. (mth)", "DUR. OF LAST CUM. (yr)", "BATTERY OPER. TIME (hr)", "BATTERY OPER. TIME (day)", "BATTERY OPER. TIME (mth)", "BATTERY OPER. TIME (yr)", "FD74 (unit unknown)", "FD75 (unit unknown)", "FD76 (unit unknown)", "FD77 (unit unknown)", "MODEL/VERSION", "HUMIDITY %", "DATE", "DATE & TIME", "BAT. CHANGE DATE & TIME", "FABRICATION NO", "SPECIAL SUPPLIER INFO", "REVERSE FLOW VOL. l", "ERROR FLAGS", "RELA. HUMIDITY %", "DIMENSIONLESS", "VERSION", "UNCORRECTED VOL. l", "ENERGY RES. GJ", "REV. FLOW POWER W", "REV. FLOW ENERGY Wh", "VOLTAGE PHASE L1 V", "VOLTAGE PHASE L2 V", "VOLTAGE PHASE L3 V", "VOLTAGE V", "FORWARD FLOW VOL. l", "UNITS FOR H.C.A.", "NOT IMPLEMENTED", "RESERVED", "ENHANCED ID", "BUS ADDRESS" };
	/// <summary>
	/// Duration groups (on time, operating time, average and actual duration, last cumulation,
	/// battery) start at a base and add a unit code 0-3. Several constants are also used elsewhere
	/// only for their numeric value, as offsets or byte patterns: DtMassFlow 10, DtFlowTemp 11,
	/// DtReturnTemp 12, DtPressure 15, DtOperTimeS 20, DtAvrDurS 24, DtDurLastCumH 32 (0x20),
	/// DtTimePointDateTime 47 (0x2F).
	/// </summary>
	const int DtSpecialFunc = 0, DtEnergyWh = 1, DtEnergyJ = 2, DtVolumeM3 = 3, DtMassKg = 4, DtPowerW = 5, DtPowerJH = 6, DtVolFlowH = 7, DtVolFlowM = 8, DtVolFlowS = 9, DtMassFlow = 10, DtFlowTemp = 11, DtReturnTemp = 12, DtTempDiff = 13, DtExtTemp = 14, DtPressure = 15, DtOnTimeS = 16, DtOperTimeS = 20, DtAvrDurS = 24, DtActDurS = 28, DtDurLastCumH = 32, DtBatteryOpH = 36, DtRemainingBatH = 40, DtModelVersion = 44, DtHumidityPercent = 45, DtTimePointDate = 46, DtTimePointDateTime = 47, DtBatteryChange = 48, DtFabricationNo = 49, DtSpecialSupplier = 50, DtReverseFlowVolume = 51, DtErrorFlags = 52, DtHumidityRelative = 53, DtDimensionless = 54, DtVersion = 55, DtVolumeUncorrected = 56, DtEnergyReservedGj = 57, DtReverseFlowPower = 58, DtReverseFlowEnergy = 59, DtVoltageL1 = 60, DtVoltage = 63, DtForwardFlowVolume = 64, DtUnitForHca = 65, DtNotImplemented = 66, DtReserved = 67, DtEnhancedId = 68, DtBusAddress = 69;
	/// <summary>
	/// Lower bound for the working buffer in ParseFrame. Header reads that run past a short frame
	/// land in its zero padding instead of throwing.
	/// </summary>
	const int MaxFrame = 310;
	/// <summary>
	/// Result of ReadHeader. Index is the header end offset the record decoders count from.
	/// Sig1/Sig2 hold the bytes later tested for decryption and layout, NoSignature marks header
	/// types without them, and IsCompact selects a compact decoder.
	/// </summary>
	sealed class StgHeader { public int Index; public byte HeaderType; public ushort ManId; public byte Version, DevType; public byte Sig1, Sig2; public bool NoSignature, IsCompact; }
	/// <summary>
	/// Working state for one record: raw DIF/VIF bytes and stored extensions, decoded length and
	/// format, up to DataCap data bytes, and what ArrangeData derives (U1/U2 raw or BCD parts,
	/// ValueFloat, Flags), with the render mode and decimal count RenderValue uses.
	/// </summary>
	sealed class Rec { public byte Dif; public byte[] Dife = new byte[4]; public int DifeCount; public byte Vif; public byte[] Vife = new byte[4]; public int VifeCount; public int Function, DataType, Format, ByteCount; public byte[] Data = new byte[DataCap]; public int Storage; public int ScalerExp; public float ValueFloat; public uint U1, U2; public int Render, DecimalPoint; public byte Flags; }
	const byte HdrA0 = 0xA0, HdrA1 = 0xA1, HdrA2 = 0xA2;
	const ushort ManMaddalena = 0x3424; const byte MaddalenaDecrypted = 0x4B;
	const ushort ManKamstrupKaw = 0x2C37; const int KawCompactL = 50;
	const ushort ManApator = 0x0601; const int ApatorCompactL = 28;
	/// <summary>
	/// OmsDataSize caps the number of records returned by the header-0x7A compact decoder.
	/// </summary>
	const ushort ManItron = 0x2695, ManItronEif = 0x9526; const int OmsDataSize = 14;
	/// <summary>
	/// Decryption status values tested in ParseFrame. Statuses 2 and 3 stop after the header;
	/// status 4 lets parsing go on only when the checked signature bits are zero.
	/// </summary>
	const byte StatusNoKey = 2, StatusModeNotSupported = 3, StatusKeyMightBeWrong = 4;
	internal const string NoteNotDecrypted = "Not decrypted - only the header can be read.";
	internal const string NoteNoRecords = "No data records could be read from this frame.";
	internal const string NoteCompactNotLearned = "Compact frame - its record layout is learned from the meter's next full frame.";
	internal const string NoteCompactMismatch = "Compact frame does not match the record layout learned from the meter's full frame.";
	/// <summary>
	/// Uses decryption status 0 and no compact cache, and returns only the record list of the
	/// result.
	/// </summary>
	public static IList<OmsRecord> Parse(byte[] frame) => Parse(frame, 0, null).Records;
	public static OmsParseResult Parse(byte[] frame, byte decryptionStatus, OmsCompactCache? cache)
	{
		// Frames under 11 bytes (the value of DtFlowTemp) are rejected before any header work.
		if (frame == null || frame.Length < DtFlowTemp) return new OmsParseResult(null, NoteNoRecords, false);
		// OmsHeader.Parse receives a clone, so the caller's array is not the one passed to it;
		// ParseFrame then decodes that same copy.
		var copy = (byte[])frame.Clone();
		OmsHeader.Parse(copy);
		return ParseFrame(copy, decryptionStatus, cache);
	}
	public static OmsParseResult ParseDecoded(byte[] frame, byte decryptionStatus, OmsCompactCache? cache)
	{
		// Same length check as Parse, but the frame goes to ParseFrame directly, with no copy and
		// no OmsHeader.Parse step.
		if (frame == null || frame.Length < DtFlowTemp) return new OmsParseResult(null, NoteNoRecords, false);
		return ParseFrame(frame, decryptionStatus, cache);
	}
	/// <summary>
	/// Reads manufacturer id, version, device type and signature bytes from fixed offsets that
	/// depend on the header type byte at offset 10, and sets the offset the record decoders start
	/// from. Bytes 2-3 hold the id little-endian. For 0x72 the id, version and type are re-read
	/// from the longer block: id from bytes 15-16, signature bytes 21-22, Index 22.
	/// </summary>
	static StgHeader ReadHeader(byte[] b)
	{
		var h = new StgHeader();
		int idx = 0;
		int totalLen = b[0];
		h.ManId = (ushort)((b[3] << 8) + b[2]);
		h.Version = b[8]; h.DevType = b[9]; h.HeaderType = b[DtMassFlow];
		if (h.HeaderType == 0x72)
		{
			idx += DtMassFlow;
			h.ManId = (ushort)((b[idx + 6] << 8) + b[idx + 5]);
			h.Version = b[idx + 7]; h.DevType = b[idx + 8]; h.Sig1 = b[idx + DtFlowTemp]; h.Sig2 = b[idx + DtReturnTemp];
			idx += DtReturnTemp;
		}
		else if (h.HeaderType == 0x7A)
		{
			idx += DtMassFlow; h.Sig1 = b[idx + 3]; h.Sig2 = b[idx + 4]; idx += 4;
			// With this id, version 5 and device type 7, a value of 15 at offset 17 marks the
			// compact layout and moves the index from 14 to 18.
			if (h.ManId == ManApator && h.Version == 5 && h.DevType == 7)
			{
				if (b[idx + 3] == DtPressure) { h.IsCompact = true; idx += 4; }
			}
		}
		else if (h.HeaderType == 0x8C)
		{
			idx += DtMassFlow;
			// Both byte orders of this id are accepted. Frames with a length byte over 43 take id,
			// version and type from a nested header at offsets 35-38 and end at 43; shorter ones
			// end at 17.
			if (h.ManId == ManItron || h.ManId == ManItronEif)
			{
				if (totalLen > 43)
				{
					idx += 21;
					h.ManId = (ushort)((b[idx + 5] << 8) + b[idx + 4]);
					idx += 6; h.Version = b[idx]; h.DevType = b[idx + 1]; idx += 6;
				}
				else idx += 7;
			}
			else if (b[idx + 3] == 0x72)
			{
				// A nested 0x72 header at offset 13 replaces HeaderType, so later checks treat the
				// frame as that type; its signature bytes are at 24-25.
				h.HeaderType = 0x72; h.Sig1 = b[idx + 14]; h.Sig2 = b[idx + DtPressure]; idx += DtPressure;
			}
			else if (b[idx + 3] == 0x7A)
			{
				h.HeaderType = 0x7A; h.Sig1 = b[idx + 6]; h.Sig2 = b[idx + 7]; idx += 7;
			}
			else if (totalLen > idx + 25)
			{
				// Frames with a length byte over 35 may carry a nested 0x7A header at offset 30;
				// if that byte differs, the index stays at 10.
				if (b[idx + DtOperTimeS] == 0x7A)
				{ h.HeaderType = 0x7A; h.Sig1 = b[idx + 23]; h.Sig2 = b[idx + DtAvrDurS]; idx += 24; }
			}
			else idx += 7;
		}
		else if (h.HeaderType == 0x8D)
		{
			idx += DtMassFlow;
			// Bytes 13-16 form a little-endian 32-bit word. Only its top three bits are kept in
			// Sig1, which ParseFrame later checks for zero, and Sig2 is forced to 0.
			uint sign = ((uint)b[idx + 6] << 24) + ((uint)b[idx + 5] << 16) + ((uint)b[idx + 4] << 8) + b[idx + 3];
			h.Sig1 = (byte)((sign & 0xE0000000u) >> 29); h.Sig2 = 0; idx += 9;
			// A 0x79 at offset 19 marks the compact form. The index skips it and the four bytes
			// after it, ending at 24, which ParseFrame relies on when it looks back five bytes.
			if (b[idx] == 0x79) { idx += 5; h.IsCompact = true; }
		}
		else if (h.HeaderType == 0xA2)
		{
			// For this id the offsets count from 0: version and type come from bytes 4-5,
			// signature bytes from 12-13, and the header ends at 13.
			if (h.ManId == ManMaddalena)
			{
				h.IsCompact = true; h.Version = b[idx + 4]; h.DevType = b[idx + 5];
				h.Sig1 = b[idx + DtReturnTemp]; h.Sig2 = b[idx + DtTempDiff]; idx += DtTempDiff;
			}
			else { idx += DtMassFlow; h.NoSignature = true; }
		}
		else if (h.HeaderType == 0xA0 || h.HeaderType == 0xA1)
		{
			idx += DtMassFlow;
			// Only this id gets the compact flag and three more header bytes (index 13); other ids
			// are marked as having no signature bytes.
			if (h.ManId == ManApator) { h.IsCompact = true; idx += 3; }
			else h.NoSignature = true;
		}
		else
		{
			idx += DtMassFlow; h.NoSignature = true;
		}
		h.Index = idx;
		return h;
	}
	/// <summary>
	/// Picks exactly one decoding path from the header and status. The first matching branch wins,
	/// so the generic test comes before the compact ones, and a frame matching none gets the
	/// no-records note.
	/// </summary>
	static OmsParseResult ParseFrame(byte[] frame, byte status, OmsCompactCache cache)
	{
		// L is the length byte, so the frame spans L+1 bytes; below 10 there is no room for a
		// header.
		int L = frame[0]; if (L < DtMassFlow) return new OmsParseResult(null, NoteNoRecords, false);
		// The padding lets ReadHeader read fixed offsets on short frames, and cache.Decode is
		// given the whole buffer length as its capacity.
		var buf = new byte[Math.Max(MaxFrame, frame.Length) + 4];
		Array.Copy(frame, buf, frame.Length);
		// The header is read before the status check so that a status-4 frame can be judged by its
		// signature bytes.
		StgHeader h = ReadHeader(buf);
		if (status == StatusNoKey || status == StatusModeNotSupported) return new OmsParseResult(null, NoteNotDecrypted, false);
		if (status == StatusKeyMightBeWrong)
		{
			bool isSigHeader = h.HeaderType == 0x72 || h.HeaderType == 0x7A || h.HeaderType == 0x8D;
			// For 0x8D the check uses the three bits kept in Sig1, for the others the low five
			// bits of Sig2. A nonzero value, or a header type without these bytes, counts as not
			// decrypted.
			int chk = h.HeaderType == 0x8D ? h.Sig1 : (h.Sig2 & 0x1F);
			if (!isSigHeader || chk != 0) return new OmsParseResult(null, NoteNotDecrypted, false);
		}
		// bufSize ends the walk where the length byte says the frame ends, or at the array's end
		// if the array is shorter than L+1.
		int bufSize = Math.Min(frame.Length, L + 1);
		int index = h.Index;
		// Generic path: non-compact frames whose records start after two 0x2F filler bytes, or
		// whose header carries signature bytes with the low four bits of Sig2 clear.
		if (!h.IsCompact && ((buf[index + 1] == DtTimePointDateTime && buf[index + 2] == DtTimePointDateTime) || ((h.Sig2 & DtPressure) == 0 && !h.NoSignature)))
		{
			var genRecords = ParseGeneric(buf, bufSize, index, h.ManId, out bool genOk);
			// Only a complete 0x8D frame whose first record byte is 0x78 is taught to the cache,
			// and only when the generic walk ended cleanly.
			if (genOk && cache != null && frame.Length >= L + 1 && h.HeaderType == 0x8D && buf[index] == 0x78)
				cache.Learn(buf, bufSize, index, h.ManId);
			return Result(genRecords, genOk);
		}
		// The next branches are fixed-layout compact decoders chosen by header type, manufacturer
		// id and, for two of them, an exact length byte (50 and 28).
		if (h.HeaderType == 0xA2 && h.ManId == ManMaddalena && buf[index + 2] == MaddalenaDecrypted && h.IsCompact && L + 1 >= index + DtTempDiff)
			return Result(ParseMaddalena(buf, index, L), true);
		if (h.HeaderType == 0x8D && h.ManId == ManKamstrupKaw && h.Sig2 == 0 && h.IsCompact && L == KawCompactL)
			return Result(ParseKamstrup(buf, index, L), true);
		if ((h.HeaderType == 0xA0 || h.HeaderType == 0xA1) && h.ManId == ManApator && h.IsCompact && L == ApatorCompactL)
		{
			var apatorList = ParseApatorCompact(buf, index, L);
			if (apatorList != null) return Result(apatorList, true);
			return new OmsParseResult(null, NoteNoRecords, false);
		}
		if (h.HeaderType == 0x7A && h.ManId == ManApator && h.Version == 5 && h.DevType == 7 && h.IsCompact)
			return Result(ParseApator7A(buf, index, L), true);
		// Compact 0x8D frames, found by the 0x79 byte five positions before the index, need a
		// layout the cache learned from an earlier full frame.
		if (h.IsCompact && h.HeaderType == 0x8D && index >= 5 && buf[index - 5] == 0x79)
		{
			if (cache == null) return new OmsParseResult(null, NoteCompactNotLearned, false);
			var outcome = cache.Decode(buf, buf.Length, bufSize, index, h.ManId, out int expandedSize);
			if (outcome == OmsCompactOutcome.NotLearned) return new OmsParseResult(null, NoteCompactNotLearned, false);
			if (outcome != OmsCompactOutcome.Rebuilt) return new OmsParseResult(null, NoteCompactMismatch, false);
			// The rebuilt bytes are walked generically up to expandedSize. Passing index-1 makes
			// the walk start at index, since ParseGeneric begins one byte after its argument.
			var exp = ParseGeneric(buf, expandedSize, index - 1, h.ManId, out bool expOk);
			return Result(exp, expOk);
		}
		return new OmsParseResult(null, NoteNoRecords, false);
	}
	/// <summary>
	/// An empty list gets the no-records note even when parsed is true.
	/// </summary>
	static OmsParseResult Result(List<OmsRecord> list, bool parsed)
		=> new OmsParseResult(list, list.Count == 0 ? NoteNoRecords : "", parsed);
	/// <summary>
	/// DataType and Function index the label tables directly, so every classifier must leave them
	/// within 0-69 and 0-4.
	/// </summary>
	static OmsRecord ToRecord(Rec r) => new OmsRecord(DataTypeNames[r.DataType], RenderValue(r), FunctionNames[r.Function], r.Storage);
	/// <summary>
	/// Walks DIF, DIFE, VIF, VIFE and data bytes record by record, from one byte after index up to
	/// bufSize. stgOk is set only when the loop ends through its condition, an end marker or an
	/// unknown length byte; running out of bytes inside a record returns what was read with stgOk
	/// false. Not-implemented records are left out of the list.
	/// </summary>
	static List<OmsRecord> ParseGeneric(byte[] frame, int bufSize, int index, ushort manId, out bool stgOk)
	{
		var records = new List<OmsRecord>();
		stgOk = false;
		// Two 0x2F fillers right after the header are skipped along with the header byte.
		index = (frame[index + 1] == DtTimePointDateTime && frame[index + 2] == DtTimePointDateTime) ? index + 3 : index + 1;
		while (index < bufSize)
		{
			// Four 0xFF bytes or four 0x20 bytes end the data.
			if (index + 3 < bufSize && ((frame[index] == 0xFF && frame[index + 1] == 0xFF && frame[index + 2] == 0xFF && frame[index + 3] == 0xFF) || (frame[index] == DtDurLastCumH && frame[index + 1] == DtDurLastCumH && frame[index + 2] == DtDurLastCumH && frame[index + 3] == DtDurLastCumH))) break;
			byte b0 = frame[index];
			// Single 0x2F bytes between records are fillers.
			if (b0 == DtTimePointDateTime) { index++; continue; }
			// 0x0F and 0x1F end the record list; nothing after them is parsed.
			if (b0 == 0x0F || b0 == 0x1F) break;
			var r = new Rec { Dif = b0 };
			int p = index + 1;
			if ((b0 & ExtBit) != 0)
			{
				byte b;
				do
				{
					if (p >= bufSize) return records;
					b = frame[p++];
					// Only the first MaxXife extension bytes are stored, but all of them are
					// consumed.
					if (r.DifeCount < MaxXife) r.Dife[r.DifeCount++] = b;
				} while ((b & ExtBit) != 0);
			}
			GetDataLengthAndFormat(r);
			// A DIF low nibble of 0xF marks a special-function record, which gets no function or
			// storage number.
			bool specialFunc = (b0 & DataFieldSf) == DataFieldSf;
			if (specialFunc) { r.Function = FfSpecial; r.Storage = 0; }
			else
			{
				int f = b0 & FunctionMask;
				// DIF bits 4-5: 0x00 instantaneous, 0x10 maximum, 0x20 minimum, 0x30 error state.
				r.Function = f == 0x20 ? FfMinimum : f == 0x10 ? FfMaximum : f == 0x00 ? FfInstantaneous : FfErrorState;
				r.Storage = DecodeStorageNumber(r);
			}
			if (p >= bufSize) return records;
			r.Vif = frame[p++];
			// For manufacturer id 0x05B8 a VIF of 0x94 loses its extension bit, becoming 0x14, and
			// the next byte is skipped rather than read as a VIFE.
			if (r.Vif == ApatorWrongVif && manId == ApatorManid)
			{
				r.Vif = (byte)(r.Vif & 0x7F);
				if (p >= bufSize) return records;
				p++;
			}
			// VIF 0x7C or 0xFC is followed by a length byte and that many bytes, which are skipped
			// without being stored.
			if ((r.Vif & 0x7F) == 0x7C)
			{
				if (p >= bufSize) return records;
				int t = frame[p]; if (p + 1 + t > bufSize) return records; p += 1 + t;
			}
			if ((r.Vif & ExtBit) != 0)
			{
				byte b;
				do
				{
					if (p >= bufSize) return records;
					b = frame[p++];
					if (r.VifeCount < MaxXife) r.Vife[r.VifeCount++] = b;
				} while ((b & ExtBit) != 0);
			}
			int extLen = 0;
			// Variable length: the first data byte gives the length and may change the format. For
			// example, 0xC4 means 4 BCD bytes, 0xD2 two negative BCD bytes, and 0xE6 a 6-byte
			// integer.
			if (r.Format == FmtVariable)
			{
				if (p >= bufSize) return records;
				byte t = frame[p++];
				int t2;
				// Any length byte outside these ranges hits break, which leaves the while loop and
				// so counts as a clean end.
				if (t <= 0xBF) t2 = t;
				else if (t >= 0xC0 && t <= 0xC9) { t2 = t - 0xC0; r.Format = FmtBcd; }
				else if (t >= 0xD0 && t <= 0xD9) { t2 = t - 0xD0; r.Format = FmtBcd; r.Flags |= VfLvarNeg; }
				else if (t >= 0xE0 && t <= 0xE8) { t2 = t - 0xE0; r.Format = FmtInt; }
				else if (t >= 0xE9 && t <= 0xEF) t2 = t - 0xE0;
				else if (t == 0xF8) { t2 = 4; r.Format = FmtFloat; }
				else break;
				r.ByteCount = t2;
				// Lengths over DataCap keep 16 bytes and skip the rest; e.g. 0x14 (20) stores 16
				// and sets extLen 4.
				if (t2 > DataCap) { r.ByteCount = DataCap; extLen = t2 - DataCap; }
			}
			if (p + r.ByteCount > bufSize) return records;
			Array.Copy(frame, p, r.Data, 0, r.ByteCount);
			p += r.ByteCount;
			if (extLen > 0)
			{
				if (p + extLen > bufSize) return records;
				p += extLen;
			}
			// Dispatch sets data type, exponent and value, and the record is rendered at once by
			// ToRecord.
			Dispatch(r, specialFunc);
			if (r.DataType != DtNotImplemented) records.Add(ToRecord(r));
			// A zero-length record that uses up the buffer returns without setting stgOk.
			if (r.ByteCount == 0 && p >= bufSize) return records;
			index = p;
		}
		stgOk = true;
		return records;
	}
	/// <summary>
	/// Copies up to ByteCount bytes (at most DataCap) from buf at index into r.Data, stopping once
	/// index+i passes frameEnd, and zero-fills the rest so no older bytes remain. frameEnd is L,
	/// the offset of the frame's last byte, so that byte is still copied; a frameEnd of 0 or less
	/// turns the bound off. Returns the number copied, which callers add to their index.
	/// </summary>
	static int CopyFieldBounded(Rec r, byte[] buf, int index, int frameEnd)
	{
		int i = 0;
		for (; i < r.ByteCount && i < DataCap; i++)
		{
			if (frameEnd > 0 && index + i > frameEnd) { Array.Clear(r.Data, i, DataCap - i); return i; }
			r.Data[i] = buf[index + i];
		}
		Array.Clear(r.Data, i, DataCap - i);
		return i;
	}
	/// <summary>
	/// Builds a Rec for the fixed-layout decoders from a given DIF, function, storage, VIF and at
	/// most one VIFE. Length and format come from the DIF, and copied may fall short of that length
	/// near the frame end.
	/// </summary>
	static Rec Make(byte dif, int function, int storage, byte vif, int vifeCount, byte vife, byte[] buf, int index, int frameEnd, out int copied)
	{
		var r = new Rec { Dif = dif };
		GetDataLengthAndFormat(r);
		r.Function = function; r.Storage = storage; r.Vif = vif; r.VifeCount = vifeCount;
		if (vifeCount > 0) r.Vife[0] = vife;
		copied = CopyFieldBounded(r, buf, index, frameEnd);
		return r;
	}
	/// <summary>
	/// Both reset render mode and exponent before classifying. Primary uses the VIF table alone and
	/// ignores any VIFE; Fd uses the VIFE table for VIF 0x7D.
	/// </summary>
	static void Primary(Rec r) { r.Render = RenderNone; r.ScalerExp = 0; PrimaryTable(r, false); }
	static void Fd(Rec r) { r.Render = RenderNone; r.ScalerExp = 0; VifFD(r); }
	/// <summary>
	/// Fixed layout: a VIF at index+1 shared by two 4-byte integers at index+3 and index+7, and a
	/// 2-byte date at index+11 read with VIF 0x6C. Bytes past L come out as zero.
	/// </summary>
	static List<OmsRecord> ParseMaddalena(byte[] buf, int index, int L)
	{
		var a = Make(0x04, FfInstantaneous, 0, buf[index + 1], 0, 0, buf, index + 3, L, out _);
		var b = Make(0x04, FfInstantaneous, 0, buf[index + 1], 0, 0, buf, index + 7, L, out _);
		// Length and format are set by hand instead of from the DIF. PrimaryTable sends VIF 0x6C
		// to the date renderer without ArrangeData, so only the raw bytes matter.
		var c = new Rec { Dif = 0x01, Format = FmtNoData, ByteCount = 2, Function = FfInstantaneous, Storage = 0, Vif = 0x6C };
		CopyFieldBounded(c, buf, index + DtFlowTemp, L);
		Primary(a); Primary(b); Primary(c);
		return new List<OmsRecord> { ToRecord(a), ToRecord(b), ToRecord(c) };
	}
	/// <summary>
	/// Decodes ten records laid end to end from index. Each row gives DIF, function, storage, VIF,
	/// VIFE count, first VIFE and second VIFE, and the field length comes from the DIF low nibble:
	/// 0x44 is a 4-byte integer, 0x81 a 1-byte one. Primary classifies by VIF alone, so rows with
	/// VIF 0xFF end as not implemented and are still listed, with value 0.
	/// </summary>
	static List<OmsRecord> ParseKamstrup(byte[] buf, int index, int L)
	{
		var inits = new object[][] {
			new object[] {0x04, FfInstantaneous, 0, 0xFF, 1, 0x23, 0},
			new object[] {0x44, FfInstantaneous, 1, 0x13, 0, 0, 0},
			new object[] {0x52, FfMaximum, 1, 0x3B, 0, 0, 0},
			new object[] {0x06, FfInstantaneous, 0, 0xFF, 1, 0x1B, 0},
			new object[] {0x42, FfInstantaneous, 1, 0x6C, 0, 0, 0},
			new object[] {0x61, FfMinimum, 1, 0x67, 0, 0, 0},
			new object[] {0x51, FfMaximum, 1, 0x67, 0, 0, 0},
			new object[] {0x02, FfInstantaneous, 0, 0x3B, 0, 0, 0},
			new object[] {0x04, FfInstantaneous, 0, 0x13, 0, 0, 0},
			new object[] {0x81, FfInstantaneous, 2, 0xE7, 2, 0xFF, DtPressure},
		};
		var list = new List<OmsRecord>(); var recs = new List<Rec>();
		foreach (var init in inits)
		{
			var r = Make((byte)(int)init[0], (int)init[1], (int)init[2], (byte)(int)init[3], (int)init[4], (byte)(int)init[5], buf, index, L, out int copied);
			if (r.VifeCount > 1) r.Vife[1] = (byte)(int)init[6];
			// The index moves by the bytes actually copied, so past L the later rows are
			// zero-filled.
			index += copied;
			recs.Add(r);
		}
		foreach (var r in recs)
		{
			Primary(r);
			list.Add(ToRecord(r));
		}
		return list;
	}
	/// <summary>
	/// Expects 0x2F right after the header and returns null otherwise. It then reads a 4-byte
	/// volume (VIF 0x13, exponent 0), a 4-byte date-time (VIF 0x6D) and a 1-byte error-flag field
	/// (VIF 0x7D, VIFE 0x17).
	/// </summary>
	static List<OmsRecord> ParseApatorCompact(byte[] buf, int index, int L)
	{
		if (buf[index] != DtTimePointDateTime) return null;
		index++;
		var rdt = Make(0x04, FfInstantaneous, 0, 0x13, 0, 0, buf, index, L, out int c1); index += c1;
		var rt = Make(0x04, FfInstantaneous, 0, 0x6D, 0, 0, buf, index, L, out int c2); index += c2;
		var rm = Make(0x01, FfInstantaneous, 0, 0x7D, 1, 0x17, buf, index, L, out _);
		Primary(rdt); Primary(rt); Fd(rm);
		return new List<OmsRecord> { ToRecord(rdt), ToRecord(rt), ToRecord(rm) };
	}
	/// <summary>
	/// Begins with a 4-byte date-time for the separate renderer and a 3-byte error-flag field. It
	/// then scans tagged blocks up to L, making a record for each 0x10 (4-byte volume, VIF 0x13) or
	/// 0xA0 (4-byte fabrication number, VIF 0x78), skipping other tags by fixed lengths, until
	/// OmsDataSize records exist.
	/// </summary>
	static List<OmsRecord> ParseApator7A(byte[] buf, int index, int L)
	{
		var recs = new List<OmsRecord>();
		var rdt = Make(0x04, FfInstantaneous, 0, 0x6D, 0, 0, buf, index, L, out int c1);
		// This record skips classification: no ArrangeData runs, and its renderer reads the raw
		// bytes.
		rdt.DataType = DtTimePointDateTime; rdt.ScalerExp = 0; rdt.Render = RenderApatorDt;
		index += c1; recs.Add(ToRecord(rdt));
		var m = Make(0x03, FfInstantaneous, 0, 0x7D, 1, 0x17, buf, index, L, out int cm);
		index += cm; Fd(m); recs.Add(ToRecord(m));
		int added = 2;
		while (index < L && added < OmsDataSize)
		{
			byte tag = buf[index];
			switch (tag)
			{
				case 0x11: case 0x43: index += 3; continue;
				case 0x10: case 0xA0:
					index++;
					var r = Make(0x04, FfInstantaneous, 0, tag == 0x10 ? (byte)0x13 : (byte)0x78, 0, 0, buf, index, L, out int c);
					index += c; Primary(r); recs.Add(ToRecord(r)); added++; continue;
				case 0x40: index += 7; continue;
				case 0xFF:
					// A pair of 0xFF bytes ends the scan; a single one is skipped.
					if (index < L - 1 && buf[index + 1] == 0xFF) index = L;
					else index++;
					continue;
				case 0x70: index += 6; continue;
				// Skip lengths include the tag byte. The constants here count only for their
				// values: 11, 12 and 10.
				case 0x80: case 0x81: case 0x82: case 0x83: case 0x84: case 0x86: case 0x87: index += DtFlowTemp; continue;
				case 0x85: case 0x88: index += DtReturnTemp; continue;
				case 0x89: case 0x8A: index += DtMassFlow; continue;
				case 0x8B: case 0x8C: index += 7; continue;
				case 0x8E: index += 8; continue;
				case 0x8F: index += DtReturnTemp; continue;
				default:
					// Tags 0x71-0x7F skip 10 bytes plus 4 per step above 0x71, so 0x73 skips 18;
					// unknown tags skip one byte.
					if (tag >= 0x71 && tag <= 0x7F) { index += DtMassFlow + 4 * (tag - 0x71); continue; }
					index++; continue;
			}
		}
		return recs;
	}
	/// <summary>
	/// Maps the DIF low nibble to length and format. 0x1-0x4 and 0x6-0x7 are integers of 1, 2, 3,
	/// 4, 6 and 8 bytes, 0x9-0xC and 0xE their BCD counterparts, 0x5 a 4-byte float, 0xD variable,
	/// 0xF special; 0x0 and 0x8 carry no data. Flags are cleared here, so this must run before any
	/// flag is set.
	/// </summary>
	static void GetDataLengthAndFormat(Rec r)
	{
		r.Flags = 0;
		switch (r.Dif & 0x0F)
		{
			case 0x01: r.ByteCount = 1; r.Format = FmtInt; break;
			case 0x09: r.ByteCount = 1; r.Format = FmtBcd; break;
			case 0x02: r.ByteCount = 2; r.Format = FmtInt; break;
			case 0x0A: r.ByteCount = 2; r.Format = FmtBcd; break;
			case 0x03: r.ByteCount = 3; r.Format = FmtInt; break;
			case 0x0B: r.ByteCount = 3; r.Format = FmtBcd; break;
			case 0x04: r.ByteCount = 4; r.Format = FmtInt; break;
			case 0x0C: r.ByteCount = 4; r.Format = FmtBcd; break;
			case 0x05: r.ByteCount = 4; r.Format = FmtFloat; break;
			case 0x0D: r.ByteCount = 4; r.Format = FmtVariable; break;
			case 0x06: r.ByteCount = 6; r.Format = FmtInt; break;
			case 0x0E: r.ByteCount = 6; r.Format = FmtBcd; break;
			case 0x07: r.ByteCount = 8; r.Format = FmtInt; break;
			case 0x0F: r.ByteCount = 8; r.Format = FmtSpecial; break;
			default: r.ByteCount = 0; r.Format = FmtNoData; break;
		}
	}
	/// <summary>
	/// Bit 0 is the DIF storage bit; each stored DIFE adds its low nibble at bit 1+4i. DIF 0x44
	/// with DIFE 0x01 gives 1 | 1&lt;&lt;1 = 3. Four DIFEs could reach 17 bits, hence the clamp to
	/// 0xFFFF.
	/// </summary>
	static int DecodeStorageNumber(Rec r)
	{
		uint s = (uint)((r.Dif & StorageBit) != 0 ? 1 : 0);
		for (int i = 0; i < r.DifeCount; i++) s |= ((uint)r.Dife[i] & 0x0F) << (1 + 4 * i);
		if (s > 0xFFFFu) s = 0xFFFFu;
		return (int)s;
	}
	/// <summary>
	/// ParseGeneric drops records marked here, but the fixed-layout decoders keep them, rendered as
	/// 0.
	/// </summary>
	static void NotImplemented(Rec r) { r.ScalerExp = 0; r.DataType = DtNotImplemented; r.ValueFloat = 0; r.Render = RenderFloat0; }
	/// <summary>
	/// Routes by the VIF without its extension bit and by the count of stored VIFEs. Order matters:
	/// VIF 0x13-0x16 with VIFEs reach Vif15 before the wider CombinedVife test, and VIF 0x03 with
	/// one VIFE reaches Vif83Extension1 first. Unlisted combinations, such as 0x7D with two VIFEs,
	/// end as not implemented.
	/// </summary>
	static void Dispatch(Rec r, bool specialFunc)
	{
		r.Render = RenderNone; r.ScalerExp = 0;
		int vif = r.Vif & 0x7F, e = r.VifeCount;
		if (vif == 0x03 && e == 1) { Vif83Extension1(r); return; }
		if (vif == 0x13 && e > 0) { Vif15(r); return; }
		if (vif == 0x14 && e > 0) { Vif15(r); return; }
		if (vif == 0x15 && e > 0) { Vif15(r); return; }
		if (vif == 0x16 && e > 0) { Vif15(r); return; }
		if (vif == 0x2B && e == 1) { VifABExtension(r); return; }
		if (vif <= 0x7B && e == 0) { PrimaryTable(r, specialFunc); return; }
		if (vif == 0x7B && e == 1) { VifFBExtension(r); return; }
		if (vif <= 0x7A && e == 1) { CombinedVife(r); return; }
		if (vif == 0x7D && e == 1) { VifFD(r); return; }
		if (vif == 0x7D && e == 3) { VifFDExtension3(r); return; }
		NotImplemented(r);
	}
	/// <summary>
	/// ArrangeData runs after the exponent is set, so the value it computes already carries the
	/// scale.
	/// </summary>
	static void Scaled(Rec r, int dataType, int exp, int decimalPoint)
	{
		r.DataType = dataType; r.ScalerExp = exp; ArrangeData(r, decimalPoint);
	}
	/// <summary>
	/// Decodes a VIF with no VIFE: the top bits pick the quantity, the low bits its power of ten or
	/// unit. VIF 0x13 is volume with exponent 0, 0x16 volume with exponent 3, and 0x5A flow
	/// temperature with m=2, so exponent -1. Durations add m to a base type, so 0x22 is on time in
	/// hours. Date and identifier VIFs skip scaling and keep raw bytes for the date or hex
	/// renderers.
	/// </summary>
	static void PrimaryTable(Rec r, bool specialFunc)
	{
		int vif = r.Vif, n = vif & 7, m = vif & 3;
		// Special-function records are shown as hex whatever their VIF.
		if (specialFunc) { r.ScalerExp = 0; r.DataType = DtSpecialFunc; r.Render = RenderVariable; return; }
		if ((vif & 0x78) == 0x00) { Scaled(r, DtEnergyWh, n - 3, 3); return; }
		if ((vif & 0x78) == 0x08) { Scaled(r, DtEnergyJ, n - 3, 3); return; }
		if ((vif & 0x78) == 0x10) { Scaled(r, DtVolumeM3, n - 3, 3); return; }
		if ((vif & 0x78) == 0x18) { Scaled(r, DtMassKg, n - 3, 3); return; }
		if ((vif & 0x78) == 0x28) { Scaled(r, DtPowerW, n - 3, 3); return; }
		if ((vif & 0x78) == 0x30) { Scaled(r, DtPowerJH, n - 3, 3); return; }
		if ((vif & 0x78) == 0x38) { Scaled(r, DtVolFlowH, n - 3, 3); return; }
		// Per-minute flow keeps one more decimal: exponent n-4 and 4 decimals.
		if ((vif & 0x78) == 0x40) { Scaled(r, DtVolFlowM, n - 4, 4); return; }
		if ((vif & 0x78) == 0x48) { Scaled(r, DtVolFlowS, n - 3, 3); return; }
		if ((vif & 0x78) == 0x50) { Scaled(r, DtMassFlow, n - 3, 3); return; }
		if ((vif & 0x7C) == 0x58) { Scaled(r, DtFlowTemp, m - 3, 3); return; }
		if ((vif & 0x7C) == 0x5C) { Scaled(r, DtReturnTemp, m - 3, 3); return; }
		if ((vif & 0x7C) == 0x60) { Scaled(r, DtTempDiff, m, 0); return; }
		if ((vif & 0x7C) == 0x64) { Scaled(r, DtExtTemp, m - 3, 3); return; }
		if ((vif & 0x7C) == 0x68) { Scaled(r, DtPressure, m, 0); return; }
		if ((vif & 0x7C) == 0x20) { Scaled(r, DtOnTimeS + m, 0, 0); return; }
		if ((vif & 0x7C) == 0x24) { Scaled(r, DtOperTimeS + m, 0, 0); return; }
		if ((vif & 0x7C) == 0x70) { Scaled(r, DtAvrDurS + m, 0, 0); return; }
		if ((vif & 0x7C) == 0x74) { Scaled(r, DtActDurS + m, 0, 0); return; }
		if ((vif & 0x7E) == 0x6C) { r.DataType = (vif & 1) == 0 ? DtTimePointDate : DtTimePointDateTime; r.Render = RenderDateTime; return; }
		if ((vif & 0x7F) == 0x6E) { Scaled(r, DtUnitForHca, 0, 0); return; }
		if ((vif & 0x7F) == 0x6F) { r.DataType = DtReserved; r.Render = RenderVariable; return; }
		if ((vif & 0x7F) == 0x78) { r.DataType = DtFabricationNo; r.Render = RenderVariable; return; }
		if ((vif & 0x7F) == 0x79) { r.DataType = DtEnhancedId; r.Render = RenderVariable; return; }
		if ((vif & 0x7F) == 0x7A) { r.DataType = DtBusAddress; r.Render = RenderVariable; return; }
		NotImplemented(r);
	}
	/// <summary>
	/// VIFE after VIF 0x7B: 0x08/0x09 give GJ with exponent -1 or 0, and 0x00/0x01 energy in Wh
	/// with exponent 5 or 6. The last two tests mask with 0x7E, so the VIFE extension bit doesn't
	/// matter.
	/// </summary>
	static void VifFBExtension(Rec r)
	{
		int vife = r.Vife[0] & 0x7F;
		if (vife == 0x1B) { Scaled(r, DtHumidityPercent, 0, 0); return; }
		if (vife == 0x1A) { Scaled(r, DtHumidityRelative, -1, 3); return; }
		if (vife == 0x3C) { Scaled(r, DtReverseFlowVolume, 0, 0); return; }
		if ((r.Vife[0] & 0x7E) == 0x08) { bool exp5 = (r.Vife[0] & 1) != 0; Scaled(r, DtEnergyReservedGj, exp5 ? 0 : -1, exp5 ? 0 : 1); return; }
		if ((r.Vife[0] & 0x7E) == 0x00) { Scaled(r, DtEnergyWh, (r.Vife[0] & 1) != 0 ? 6 : 5, 0); return; }
		NotImplemented(r);
	}
	static void VifABExtension(Rec r)
	{
		// Only VIFE 0x3C, with or without its extension bit, is recognised.
		if ((r.Vife[0] & 0x7F) == 0x3C) { Scaled(r, DtReverseFlowPower, 0, 0); return; }
		NotImplemented(r);
	}
	static void Vif83Extension1(Rec r)
	{
		// Only VIFE 0x3C, with or without its extension bit, is recognised.
		if ((r.Vife[0] & 0x7F) == 0x3C) { Scaled(r, DtReverseFlowEnergy, 0, 0); return; }
		NotImplemented(r);
	}
	/// <summary>
	/// VIF 0x7D with three VIFEs. A first VIFE of 0x40-0x4F sets the exponent to its low nibble
	/// minus 9, and a third VIFE of 1-3 picks phase L1-L3. First 0x46 gives exponent -3 with 3
	/// decimals; 0x49 gives exponent 0 with none. The second VIFE is not examined.
	/// </summary>
	static void VifFDExtension3(Rec r)
	{
		int vife1 = r.Vife[0] & 0x7F;
		int vife3 = r.Vife[2] & 0x7F;
		if ((vife1 & 0x70) == 0x40 && (vife3 == 0x01 || vife3 == 0x02 || vife3 == 0x03))
		{
			int low = vife1 & 0x0F;
			Scaled(r, DtVoltageL1 + (vife3 - 0x01), low - 9, low < 9 ? 3 : 0);
			return;
		}
		NotImplemented(r);
	}
	/// <summary>
	/// Second-level table for VIF 0x7D with one VIFE. Groups of four VIFEs add their low two bits
	/// to a base type, so 0x6A gives DtDurLastCumH+2, labelled in months. 0x70 keeps raw bytes for
	/// the date renderer.
	/// </summary>
	static void VifFD(Rec r)
	{
		int vife = r.Vife[0] & 0x7F;
		if (vife == 0x67) { Scaled(r, DtSpecialSupplier, 0, 0); return; }
		if (vife == 0x3A) { Scaled(r, DtDimensionless, 0, 0); return; }
		if (vife == 0x0F) { Scaled(r, DtVersion, 0, 0); return; }
		if (vife == 0x17) { Scaled(r, DtErrorFlags, 0, 0); return; }
		if (vife == 0x0C) { Scaled(r, DtModelVersion, 0, 0); return; }
		if (vife == 0x47) { Scaled(r, DtVoltage, -2, 3); return; }
		if ((vife & 0x7C) == 0x68) { Scaled(r, DtDurLastCumH + (vife & 3), 0, 0); return; }
		if ((vife & 0x7C) == 0x6C) { Scaled(r, DtBatteryOpH + (vife & 3), 0, 0); return; }
		if (vife == 0x70) { r.DataType = DtBatteryChange; r.Render = RenderDateTime; return; }
		if ((vife & 0x7C) == 0x74) { Scaled(r, DtRemainingBatH + (vife & 3), 0, 0); return; }
		NotImplemented(r);
	}
	/// <summary>
	/// VIF 0x13-0x16 with a VIFE: the VIF's place in that range is the exponent 0-3. So 0x15 with
	/// VIFE 0x3B gives forward volume with exponent 2.
	/// </summary>
	static void Vif15(Rec r)
	{
		int vife = r.Vife[0] & 0x7F, vif = r.Vif & 0x7F;
		if (vife == 0x3A) { Scaled(r, DtVolumeUncorrected, vif - 0x13, 1); return; }
		if (vife == 0x3B) { Scaled(r, DtForwardFlowVolume, (r.Vif & 7) - 3, 0); return; }
		if (vife == 0x3C) { Scaled(r, DtReverseFlowVolume, (r.Vif & 7) - 3, 0); return; }
		NotImplemented(r);
	}
	/// <summary>
	/// Energy, volume and power VIFs followed by VIFE 0x3B or 0x3C keep the primary exponent n-3;
	/// other pairs are not implemented.
	/// </summary>
	static void CombinedVife(Rec r)
	{
		int vif = r.Vif & 0x7F, vife = r.Vife[0] & 0x7F, n = vif & 7;
		if (vife == 0x3C && (vif & 0x78) == 0x00) { Scaled(r, DtReverseFlowEnergy, n - 3, 3); return; }
		if (vife == 0x3C && (vif & 0x78) == 0x10) { Scaled(r, DtReverseFlowVolume, n - 3, 3); return; }
		if (vife == 0x3B && (vif & 0x78) == 0x10) { Scaled(r, DtForwardFlowVolume, n - 3, 3); return; }
		if (vife == 0x3C && (vif & 0x78) == 0x28) { Scaled(r, DtReverseFlowPower, n - 3, 3); return; }
		NotImplemented(r);
	}
	/// <summary>
	/// Ten to the power k as a float, built by repeated multiplying and inverted for negative k;
	/// k=-3 gives 1/1000.
	/// </summary>
	static float ScalerFloat(int k)
	{
		float f = 1;
		int n = k < 0 ? -k : k;
		for (int i = 0; i < n; i++) f = (float)(f * 10.0);
		if (k >= 0) return f;
		return (float)(1.0 / f);
	}
	/// <summary>
	/// Exponents beyond ±9 turn off exact decimal text and leave the float path.
	/// </summary>
	static int ScalerPow10(Rec r) => (r.ScalerExp < -9 || r.ScalerExp > 9) ? ScalerNotPow10 : r.ScalerExp;
	/// <summary>
	/// Reads 2n BCD digits, low nibble first: the first eight go into lo, up to eight more into hi.
	/// A 0xF in the very last nibble means negative. Any other nibble above 9, or n above 8,
	/// returns VfInvalid with lo at uint.MaxValue. Bytes 34 12 give lo 1234; bytes 34 F2 give lo
	/// 234 with VfNeg.
	/// </summary>
	static byte BcdDecode(byte[] d, int n, out uint lo, out uint hi)
	{
		uint a = 0, bh = 0, k = 1, j = 1;
		byte fl = 0;
		if (n > 8) { lo = uint.MaxValue; hi = 0; return VfInvalid; }
		for (int i = 0; i < 2 * n; i++)
		{
			uint t = ((uint)d[i >> 1] >> ((i & 1) * 4)) & 0x0F;
			if (t > 9)
			{
				if (i == 2 * n - 1 && t == 0x0F) fl |= VfNeg;
				else { lo = uint.MaxValue; hi = 0; return VfInvalid; }
			}
			else if ((i >> 3) == 0) { a += t * k; k *= 10; }
			else { bh += t * j; j *= 10; }
		}
		lo = a; hi = bh;
		return fl;
	}
	/// <summary>
	/// Sign-extends 1-3 byte values from their top bit; a 4-byte value is reinterpreted as int, and
	/// longer sizes use only the low 32 bits. 0xFF as 1 byte gives -1; 0x8000 as 2 bytes gives
	/// -32768.
	/// </summary>
	static int SignExtend(uint u, int bytes)
	{
		if (bytes >= 1 && bytes <= 3)
		{
			uint mask = (1u << (8 * bytes)) - 1, sign = 1u << (8 * bytes - 1);
			u &= mask;
			if ((u & sign) != 0) u |= ~mask;
		}
		return (int)u;
	}
	/// <summary>
	/// U1 takes the first four data bytes little-endian, then the format decides how they are read
	/// (BCD digits into U1/U2, float bits, or a sign-extended integer). ValueFloat is the scaler
	/// times that value, so only the low four bytes or first eight BCD digits reach it; wider
	/// values keep their full extent in U1/U2 for the exact-text path. A 4-byte integer 0x000004D2
	/// with exponent -3 gives 1.234.
	/// </summary>
	static void ArrangeData(Rec r, int decimalPoint)
	{
		int s32 = 0;
		// Only the length-byte sign survives from earlier steps; the other flags are rebuilt here.
		byte flags = (byte)(r.Flags & VfLvarNeg);
		float scaler = ScalerFloat(r.ScalerExp);
		r.U1 = 0; r.U2 = 0;
		r.ValueFloat = 0;
		int n = Math.Min(r.ByteCount, 4);
		for (int i = 0; i < n; i++) r.U1 += (uint)r.Data[i] << (i * 8);
		if (r.Format == FmtBcd)
		{
			flags |= BcdDecode(r.Data, r.ByteCount, out uint lo, out uint hi);
			r.U1 = lo; r.U2 = hi;
			// A negative length byte makes the BCD value negative even without an 0xF nibble.
			if ((flags & VfLvarNeg) != 0) flags |= VfNeg;
		}
		else if (r.Format == FmtFloat)
		{
			r.ValueFloat = BitConverter.ToSingle(BitConverter.GetBytes(r.U1), 0);
		}
		else if (r.Format == FmtInt)
		{
			s32 = SignExtend(r.U1, r.ByteCount);
		}
		// For non-BCD fields over four bytes, bytes 4-7 go into U2.
		if (r.ByteCount > 4 && r.Format != FmtBcd)
		{
			n = Math.Min(r.ByteCount - 4, 4);
			for (int i = 0; i < n; i++) r.U2 += (uint)r.Data[i + 4] << (i * 8);
			if (r.Format == FmtFloat) r.ValueFloat = r.U2;
		}
		if (r.Format == FmtBcd)
		{
			if ((flags & VfInvalid) != 0) r.ValueFloat = float.NaN;
			else
			{
				r.ValueFloat = scaler * r.U1;
				if ((flags & VfNeg) != 0) r.ValueFloat = -r.ValueFloat;
			}
		}
		else if (r.Format == FmtFloat)
		{
			r.ValueFloat = scaler * r.ValueFloat;
		}
		else if (r.Format == FmtInt)
		{
			r.ValueFloat = scaler * s32;
		}
		else if (r.Format == FmtBool)
		{
			r.ValueFloat = r.U1 != 0 ? 1f : 0f;
		}
		else
		{
			// Variable, special and no-data formats fall back to the low four bytes read as a
			// signed int.
			r.ValueFloat = scaler * (int)r.U1;
		}
		// Render and DecimalPoint are set last, replacing any mode set before, so the value is
		// rendered as a number.
		r.Render = RenderNumeric;
		r.DecimalPoint = decimalPoint;
		r.Flags = flags;
	}
	static string RenderValue(Rec r)
	{
		switch (r.Render)
		{
			case RenderNumeric: return RenderNumericValue(r);
			case RenderDateTime: return RenderDateTimeValue(r);
			case RenderVariable: return RenderVariableValue(r);
			case RenderFloat0: return FormatFixed(r.ValueFloat, 0);
			case RenderApatorDt: return RenderApatorDateTime(r);
			default: return "";
		}
	}
	/// <summary>
	/// Prefers exact decimal text from the raw digits. When that fails (float data, invalid BCD,
	/// exponent out of range, text too long), the float is printed with DecimalPoint decimals: 4
	/// and 0 are kept, and any other value, including 1, prints three.
	/// </summary>
	static string RenderNumericValue(Rec r)
	{
		string exact;
		if (r.ByteCount > 4) { if (WriteExactWide(r, out exact)) return exact; }
		else if (WriteExactNarrow(r, out exact)) return exact;
		if (r.DecimalPoint == 4) return FormatFixed(r.ValueFloat, 4);
		if (r.DecimalPoint == 0) return FormatFixed(r.ValueFloat, 0);
		return FormatFixed(r.ValueFloat, 3);
	}
	/// <summary>
	/// Builds the full value of a field over four bytes. BCD joins hi and lo as hi·100000000+lo;
	/// other formats join U2:U1 as a 64-bit number, and 5-7 byte integers are negated by two's
	/// complement within their width. Six bytes of FF give v = 2^48-1 with the sign bit set, so neg
	/// is true and v becomes 1.
	/// </summary>
	static bool WriteExactWide(Rec r, out string s)
	{
		s = null!;
		int e = ScalerPow10(r);
		if (e == ScalerNotPow10) return false;
		ulong v;
		bool neg = false;
		if (r.Format == FmtBcd)
		{
			if ((r.Flags & VfInvalid) != 0) return false;
			v = (ulong)r.U2 * 100000000UL + r.U1;
			neg = (r.Flags & VfNeg) != 0;
		}
		else
		{
			v = ((ulong)r.U2 << 32) | r.U1;
			if (r.Format == FmtInt)
			{
				int n = r.ByteCount;
				if (n > 4 && n < 8)
				{
					ulong sign = 1UL << (8 * n - 1);
					if ((v & sign) != 0) { neg = true; v = (sign << 1) - v; }
				}
				else if (n == 8 && (v >> 63) != 0) { neg = true; v = 0UL - v; }
			}
		}
		return WriteExactDigits(v, e, neg, out s);
	}
	/// <summary>
	/// Handles fields of 1-4 bytes, integer and BCD only. The integer is sign-extended first and
	/// its magnitude taken through long, so int.MinValue still negates.
	/// </summary>
	static bool WriteExactNarrow(Rec r, out string s)
	{
		s = null!;
		if (r.ByteCount == 0 || r.ByteCount > 4) return false;
		if (r.Format != FmtInt && r.Format != FmtBcd) return false;
		int e = ScalerPow10(r);
		if (e == ScalerNotPow10) return false;
		ulong v;
		bool neg = false;
		if (r.Format == FmtBcd)
		{
			if ((r.Flags & VfInvalid) != 0 || r.U1 == uint.MaxValue) return false;
			v = r.U1; neg = (r.Flags & VfNeg) != 0;
		}
		else
		{
			int sgn = SignExtend(r.U1, r.ByteCount);
			if (sgn < 0) { neg = true; v = (ulong)-(long)(ulong)sgn; }
			else v = (ulong)sgn;
		}
		return WriteExactDigits(v, e, neg, out s);
	}
	/// <summary>
	/// Writes v·10^e as decimal text without float rounding. A positive exponent appends zeros and
	/// gives up past 40 digits; a negative one puts the point that many digits from the right,
	/// padding with "0." and zeros. v=12345, e=-3 gives 12.345; v=5, e=-3 gives 0.005; v=7, e=2
	/// gives 700. Zero never gets a sign.
	/// </summary>
	static bool WriteExactDigits(ulong v, int e, bool neg, out string s)
	{
		s = null!;
		var digits = new StringBuilder(40);
		if (v == 0) { digits.Append('0'); neg = false; }
		else digits.Append(v.ToString(CultureInfo.InvariantCulture));
		while (e > 0 && digits.Length < 40) { digits.Append('0'); e--; }
		if (e > 0) return false;
		int len = digits.Length, fracLen = -e;
		// outLen counts the text plus one spare position, so 12.345 gives 5+2=7. Over
		// ValueStringCap, the caller falls back to float formatting.
		int outLen = (fracLen == 0) ? len + 1 : (len > fracLen) ? len + 2 : fracLen + 3;
		if (neg) outLen++;
		if (outLen > ValueStringCap) return false;
		var sb = new StringBuilder(outLen);
		if (neg) sb.Append('-');
		string dig = digits.ToString();
		if (fracLen == 0) sb.Append(dig);
		else if (len > fracLen) sb.Append(dig, 0, len - fracLen).Append('.').Append(dig, len - fracLen, fracLen);
		else sb.Append("0.").Append('0', fracLen - len).Append(dig);
		s = sb.ToString();
		return true;
	}
	static string D2(int v) => v.ToString("D2", CultureInfo.InvariantCulture);
	/// <summary>
	/// Decodes packed dates by byte count: 2 bytes date only, 4 bytes date and time to the minute,
	/// 6 bytes with seconds. Day, month, hour, minute and second sit in the low bits of their
	/// bytes. The year is 2000 plus seven bits: the low three from the top of the day byte, the
	/// high four from the top of the month byte. All-0xFF fields print IV, and other lengths print
	/// nothing.
	/// </summary>
	static string RenderDateTimeValue(Rec r)
	{
		byte[] db = r.Data;
		if (r.ByteCount == 6)
		{
			int sec = db[0] & 0x3F, mi = db[1] & 0x3F, hr = db[2] & 0x1F, day = db[3] & 0x1F, mo = db[4] & 0x0F;
			int yr = 2000 + ((db[3] & 0xE0) >> 5 | (db[4] & 0xF0) >> 1);
			// In the 6-byte form, bit 6 of the seconds byte is the DST flag.
			int dst = (db[0] & 0x40) != 0 ? 1 : 0;
			return D2(day) + "-" + D2(mo) + "-" + D2(yr) + " " + D2(hr) + ":" + D2(mi) + ":" + D2(sec) + " DST:" + dst.ToString(CultureInfo.InvariantCulture);
		}
		if (r.ByteCount == 2)
		{
			int day = db[0] & 0x1F, mo = db[1] & 0x0F;
			int yr = 2000 + ((db[0] & 0xE0) >> 5 | (db[1] & 0xF0) >> 1);
			if (db[0] == 0xFF && db[1] == 0xFF) return "IV";
			return D2(day) + "-" + D2(mo) + "-" + D2(yr);
		}
		if (r.ByteCount == 4)
		{
			int mi = db[0] & 0x3F, hr = db[1] & 0x1F, day = db[2] & 0x1F, mo = db[3] & 0x0F;
			int yr = 2000 + ((db[2] & 0xE0) >> 5 | (db[3] & 0xF0) >> 1);
			// In the 4-byte form, DST is bit 7 of the hour byte, and bit 7 of the minute byte
			// appends IV.
			int dst = (db[1] & 0x80) != 0 ? 1 : 0;
			bool iv = (db[0] & 0x80) != 0;
			if (db[0] == 0xFF && db[1] == 0xFF && db[2] == 0xFF && db[3] == 0xFF) return "IV";
			return D2(day) + "-" + D2(mo) + "-" + D2(yr) + " " + D2(hr) + ":" + D2(mi) + ":00 DST:" + dst.ToString(CultureInfo.InvariantCulture) + (iv ? " IV" : "");
		}
		return "";
	}
	/// <summary>
	/// Reads a different 4-byte layout: seconds in the low six bits of byte 0, minute from the top
	/// two bits of byte 0 and top three of byte 1, hour in the low five bits of byte 1, and month
	/// and DST flag from byte 2. The year is a 7-bit value with no century added, and the fields
	/// are emitted in the order written below.
	/// </summary>
	static string RenderApatorDateTime(Rec r)
	{
		byte[] db = r.Data;
		int sec = db[0] & 0x3F, mi = (db[0] & 0xC0) >> 6 | (db[1] & 0xE0) >> 3, hr = db[1] & 0x1F;
		int yr = db[3] & 0x7F, mo = db[2] & 0x0F;
		int dst = (db[2] & 0x10) != 0 ? 1 : 0;
		return D2(hr) + "-" + D2(mo) + "-" + D2(yr) + " " + D2(mi) + ":" + D2(sec) + ":00 DST:" + dst.ToString(CultureInfo.InvariantCulture);
	}
	/// <summary>
	/// Hex of up to DataCap bytes, last byte first, so bytes 78 56 34 12 give 12345678.
	/// </summary>
	static string RenderVariableValue(Rec r)
	{
		int n = Math.Min(r.ByteCount, DataCap);
		var sb = new StringBuilder(n * 2);
		for (int i = n - 1; i >= 0; i--) sb.Append(r.Data[i].ToString("X2", CultureInfo.InvariantCulture));
		return sb.ToString();
	}
	/// <summary>
	/// Formats a float exactly from its bits with a fixed number of decimals, rounding half to
	/// even, without culture settings. The value is split into m·2^E: for E ≥ 0 it is an integer
	/// converted by BigShiftToDecimal; otherwise m·10^decimals is shifted right by -E. For 1.5 with
	/// 0 decimals, m=0xC00000 and E=-23, so q=1 with a remainder exactly halfway, and odd q rounds
	/// to 2.
	/// </summary>
	static string FormatFixed(float f, int decimals)
	{
		int bits = BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
		bool neg = bits < 0;
		int exp8 = (bits >> 23) & 0xFF;
		uint mant = (uint)(bits & 0x7FFFFF);
		if (exp8 == 255) { if (mant != 0) return "nan"; return neg ? "-inf" : "inf"; }
		ulong m; int E;
		// Subnormal numbers have no implicit leading bit.
		if (exp8 == 0) { m = mant; E = -149; }
		else { m = mant | (1u << 23); E = exp8 - 150; }
		string intPart;
		if (E >= 0)
		{
			intPart = BigShiftToDecimal(m, E) + new string('0', decimals);
		}
		else
		{
			ulong val = m;
			// With m below 2^24 and the decimals used in this class (0, 3 or 4), val stays well
			// inside 64 bits.
			for (int k = 0; k < decimals; k++) val *= 10;
			int s = -E;
			ulong q;
			// Shifts of 64 or more leave nothing, so the result is 0 without rounding.
			if (s >= 64) q = 0;
			else
			{
				q = val >> s;
				ulong mask = (1UL << s) - 1;
				ulong halfway = 1UL << (s - 1);
				ulong rem = val & mask;
				if (rem > halfway || (rem == halfway && (q & 1UL) != 0)) q++;
			}
			intPart = q.ToString(CultureInfo.InvariantCulture);
		}
		var sb = new StringBuilder();
		if (neg) sb.Append('-');
		if (decimals == 0) { sb.Append(intPart); }
		else
		{
			// Pads to at least decimals+1 digits so a 0 appears before the point. 0.25 with 3
			// decimals gives q=250, padded to 0250 and printed 0.250.
			if (intPart.Length <= decimals) intPart = new string('0', decimals - intPart.Length + 1) + intPart;
			sb.Append(intPart, 0, intPart.Length - decimals).Append('.').Append(intPart, intPart.Length - decimals, decimals);
		}
		return sb.ToString();
	}
	/// <summary>
	/// Converts m·2^shift to decimal using six 32-bit limbs, which hold a float's largest exponent.
	/// It divides by 10^9 from the top limb down and collects nine-digit chunks, all but the last
	/// zero-padded. Digits are gathered reversed and flipped at the end, so 2^30 yields chunk
	/// 073741824, then 1, giving 1073741824.
	/// </summary>
	static string BigShiftToDecimal(ulong m, int shift)
	{
		uint[] v = new uint[6];
		int limbs = shift / 32, bits = shift % 32;
		ulong val = m << bits;
		v[limbs] = (uint)val;
		if (limbs + 1 < v.Length) v[limbs + 1] = (uint)(val >> 32);
		var sb = new StringBuilder();
		bool allZero;
		do
		{
			ulong rem = 0; allZero = true;
			for (int i = v.Length - 1; i >= 0; i--)
			{
				ulong cur = (rem << 32) | v[i];
				v[i] = (uint)(cur / 1000000000UL);
				rem = cur % 1000000000UL;
				if (v[i] != 0) allZero = false;
			}
			var chunk = rem.ToString(CultureInfo.InvariantCulture);
			if (!allZero) chunk = chunk.PadLeft(9, '0');
			for (int i = chunk.Length - 1; i >= 0; i--) sb.Append(chunk[i]);
		} while (!allZero);
		var arr = sb.ToString().ToCharArray(); Array.Reverse(arr);
		return new string(arr);
	}
}
