/*
 * Exercises the library's register-based jobs end to end against a ZalsariaDevice answering on a
 * serial pair. Most tests build a DeviceLink and use its Client, Map, Transport and Device. They
 * either set a device register directly and expect the map to read it back, or call the map and
 * then inspect the device's Registers or LastCommand. Because the device computes each reply from
 * its Registers array, held ranges and read-only set, a test steers a failure by changing those
 * directly. RawExchange is the exception: it scripts the far end of the port by hand to test CRC
 * checking and echo timing in the Modbus layer.
 */
using System;
using System.IO;
using System.Linq;
using Modbus;
using Modbus.MemoryMap.MemoryMapDevice;
using Modbus.ModbusClient;
using Transport;
using Xunit;
using ZalsariaStandIn;

namespace Zalsaria.Tests
{
    /// <summary>
    /// The library's register-based device jobs, each through ModbusClient and MMZalsaria to the
    /// stand-in.
    /// </summary>
    public class DeviceJobTests
    {
        [Fact]
        public void FindDevice_ReturnsItsDataAtItsAddressOnly()
        {
            // The link is built unconnected, so the client has to open the port for the scan and
            // release it afterwards.
            using (var link = new DeviceLink(connect: false))
            {
                // The port scan: the client opens the port itself and closes it again.
                DevData dev = link.Client.CheckDeviceAndGetData(link.Pty.PortA, DeviceLink.Address, 115200, 1, 0);
                Assert.NotNull(dev);
                Assert.Equal(0x1Bu, dev.Id);
                Assert.Equal(240123, dev.SerialNum);
                Assert.Equal("ПС 110 кВ Северная", dev.ObjectName);
                Assert.Equal((uint)DeviceLink.Address, dev.AddrMb);
                Assert.Equal(link.Pty.PortA, dev.PortName);

                // Nothing answers at another address, and the port is let go for the next try.
                ITransport t = ModbusClient.GetTrasport(link.Pty.PortA, 115200, 1, 0, 0);
                // Handle returns null for a frame whose first byte is not the device's Address, so
                // a request to address 2 gets no reply at all and the check must fail, leaving the
                // transport disconnected.
                Assert.False(link.Client.CheckDevice(2, ref t));
                Assert.False(t.IsConnected());
                Assert.Null(link.Client.CheckDeviceAndGetData(t, 2));
                t.Disconnect();
                // A failed check must leave the client with no current connection string.
                Assert.Equal("", link.Client.current_ConnectionString);
            }
        }

        [Fact]
        public void Identity_VersionDatesAndWorkHours()
        {
            using (var link = new DeviceLink())
            {
                var map = link.Map;
                Assert.IsType<MMZalsaria>(map);
                Assert.NotEqual("", link.Client.current_ConnectionString);
                Assert.Equal("465", map.GetVersionPORev());
                Assert.EndsWith(".465", map.GetVersionPO());
                Assert.Equal(new DateTime(2024, 3, 15, 10, 30, 0), map.GetDateTimeProductionDevice());
                Assert.Equal(new DateTime(2025, 2, 12), map.GetDateTimeProductionPO());
                Assert.Equal(1234u, map.GetDeviceWorkHours());

                // The month goes over the line zero-based, as it is read back.
                map.SetDateTimeProductionDevice(new DateTime(2023, 12, 5, 8, 45, 0));
                Assert.Equal(new DateTime(2023, 12, 5, 8, 45, 0), map.GetDateTimeProductionDevice());
            }
        }

        [Fact]
        public void Settings_WrittenByIdAndApplied_ReadBackUnderTheSameId()
        {
            using (var link = new DeviceLink())
            {
                var map = link.Map;
                // A copy is kept so the comparison below cannot be disturbed if GetSettings hands
                // back an array that a later reread overwrites.
                uint[] before = (uint[])map.GetSettings(true).Clone();
                Assert.Equal((uint)DeviceLink.Address, before[(int)KakIdUst.IVA_ID_SET_address]);
                // Start stores the baud rate's index in BaudRatesBySpeedIndex in the speed
                // register, so 6 is the index the link's baud rate has there.
                Assert.Equal(6u, before[(int)KakIdUst.IVA_ID_SET_speed]);

                // Every id the settings pages write (ZalsariaSettingsViewModel, ZalsariaMainModelView).
                int[] ids = { 37, 38, 125, 126, 127, 128, 152, 154, 155, 156, 158, 162, 174, 175, 176, 177, 178, 179,
                    180, 181, 182, 183, 184, 185, 186, 187, 188, 189, 190, 191, 192, 238, 239, 240, 241, 242 };
                foreach (int id in ids)
                {
                    // Each id gets a value that differs from the one it had (2, or 3 when it
                    // already held 2), so a write that never landed shows up on readback.
                    uint value = (uint)(before[id] == 2 ? 3 : 2);
                    Assert.True(map.SetUst((KakIdUst)id, value), "SetUst " + id);
                }
                Assert.True(map.ApplyUst());
                // ApplyUst is expected to reach the device as command 12.
                Assert.Equal(12, link.Device.LastCommand);

                uint[] after = map.GetSettings(true);
                foreach (int id in ids)
                    Assert.True((before[id] == 2 ? 3u : 2u) == after[id], "id " + id + " read back " + after[id]);

                // The service settings fill their own cache by id and leave the main one as it is.
                uint[] service = map.GetSettingsForService();
                foreach (KakIdUst id in MMZalsaria.Ust.s_pSETTINGS_0x0311_0x0331.Concat(MMZalsaria.Ust.s_pSETTINGS_0x033F_0x0342))
                    Assert.Equal(after[(int)id], service[(int)id]);
                // The main cache must still equal what was read before the service read.
                Assert.Equal(after, map.GetSettings());

                // Fast settings: the 0x0300 block's ids from 0x0358 on, also through a transport.
                link.Device.Registers[0x0358] = 77;
                KakIdUst first = MMZalsaria.Ust.s_pSETTINGS_0x0300_0x030C[0];
                // The first overload reads over an explicit transport and address, the second
                // rereads through the map itself; both must map 0x0358 to the block's first id.
                Assert.Equal(77u, map.GetFastSettings(ref link.Transport, DeviceLink.Address)[(int)first]);
                Assert.Equal(77u, map.GetFastSettings(true)[(int)first]);
            }
        }

        [Fact]
        public void Settings_WriteTheDeviceRefuses_IsAFailure()
        {
            using (var link = new DeviceLink())
            {
                // With 0x0339 read-only, IsWritable fails and the write gets exception 02, so
                // SetUst must report false and the address setting must keep its old value.
                link.Device.ReadOnlyRegisters.Add(0x0339);
                Assert.False(link.Map.SetUst(KakIdUst.IVA_ID_SET_address, 5));
                Assert.Equal((uint)DeviceLink.Address, link.Map.GetSettings(true)[(int)KakIdUst.IVA_ID_SET_address]);
            }
        }

        [Fact]
        public void Access_PasswordGrantsAndActivationStaysInForce()
        {
            using (var link = new DeviceLink())
            {
                var map = link.Map;
                link.Device.Password = 4321;
                Assert.Equal((byte)0, map.GetAccess());
                Assert.True(map.SetAccess(1111));
                // A wrong password is expected to leave the access level at 0, even though the
                // write itself succeeds.
                Assert.Equal((byte)0, map.GetAccess());
                Assert.True(map.SetAccess(4321));
                Assert.True(map.GetAccess() > 0);

                // This succeeds only because access is granted: IsWritable refuses the
                // new-password register while the access level register is 0.
                Assert.True(map.SetNewPassAccess(2468));
                map.SetAccess(4321);
                // The test expects a password that no longer matches to drop access back to 0.
                Assert.Equal((byte)0, map.GetAccess());
                map.SetAccess(2468);
                Assert.True(map.GetAccess() > 0);

                // The device does not activate itself, whatever code is sent.
                Assert.True(map.SetActivation(12345));
                // SetActivation's write is accepted, yet the status read back stays 0.
                Assert.Equal((byte)0, map.GetActivationStatus());
            }
        }

        [Fact]
        public void Clock_SetAndReadBack()
        {
            using (var link = new DeviceLink())
            {
                var map = link.Map;
                var zone = TimeZoneInfo.CreateCustomTimeZone("UTC+3", TimeSpan.FromHours(3), "UTC+3", "UTC+3");
                var utc = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
                Assert.True(map.SynchTime(utc, zone));

                int tz = 0;
                DateTime local = map.GetDateTime(ref tz);
                // The offset comes back in minutes: +3 h is 180.
                Assert.Equal(180, tz);
                // The device clock keeps running after the set, so the time read back may be later
                // by the exchange time; up to 5 s later is allowed, never earlier.
                Assert.InRange((local - utc.AddHours(3)).TotalSeconds, 0, 5);

                var west = TimeZoneInfo.CreateCustomTimeZone("UTC-5", TimeSpan.FromHours(-5), "UTC-5", "UTC-5");
                Assert.True(map.SynchTime(utc, west));
                local = map.GetDateTime(ref tz);
                // −5 h is −300 minutes, so a negative offset must also survive the round trip.
                Assert.Equal(-300, tz);
                Assert.InRange((local - utc.AddHours(-5)).TotalSeconds, 0, 5);
            }
        }

        [Fact]
        public void Commands_ReachTheCommandAndOutputRegisters()
        {
            using (var link = new DeviceLink())
            {
                var map = link.Map;
                Assert.True(map.ResetMaximetr());
                Assert.Equal(4, link.Device.LastCommand);
                Assert.True(map.ResetSignalization());
                Assert.Equal(13, link.Device.LastCommand);
                Assert.True(map.SaveCurrTermoSnapshot());
                Assert.Equal(1, link.Device.LastCommand);

                map.SetDo(1, true);
                // Output 1 is bit 1 of the DO register, 1 << 1 = 0x0002; GetDO then reports two
                // outputs with only the second on.
                Assert.Equal(0x0002, link.Device.Registers[ZalsariaDevice.RegDO]);
                Assert.Equal(new[] { false, true }, map.GetDO());
                map.SetDo(1, false);
                Assert.Equal(0, link.Device.Registers[ZalsariaDevice.RegDO]);

                // Editing an oscillography flag keeps the others of 0x0380, not those of 0x0384.
                link.Device.Registers[0x0380] = 0x0004;
                link.Device.Registers[0x0384] = 0x0002;
                map.SetOscPoFlags(new[] { true }, new[] { true });
                // Setting the first flag ORs bit 0 into 0x0380: 0x0004 | 0x0001 = 0x0005. 0x0384's
                // bit 1 must not be copied in, or the result would be 0x0007.
                Assert.Equal(0x0005, link.Device.Registers[0x0380]);
            }
        }

        [Fact]
        public void RawExchange_BadCrcGivesNull_SlowEchoIsAWrite()
        {
            // The far end of the pair is opened as a plain SerialPort, so the transport sees
            // exactly the bytes the task below writes.
            using (var pty = new PtyPair())
            using (var fake = new System.IO.Ports.SerialPort(pty.PortB, 115200))
            {
                SerialTransport.SuppressWmiQueries = true;
                fake.Open();
                ITransport t = ModbusClient.GetTrasport(pty.PortA, 115200, 1, 0, 0);
                Assert.True(t.Connect());
                var answer = System.Threading.Tasks.Task.Run(() =>
                {
                    var request = new byte[8];
                    for (int n = 0; n < 8;)
                        n += fake.Read(request, n, 8 - n);
                    byte[] reply = { 0x01, 0x03, 0x02, 0x00, 0x1B, 0, 0 };
                    ushort crc = new Modbus.Utility.Crc().crc16(reply, 5);
                    // A well-formed one-register reply whose low CRC byte is inverted with ^ 0xFF,
                    // so the client's CRC check must reject it and the read must return null.
                    reply[5] = (byte)(crc ^ 0xFF);
                    reply[6] = (byte)(crc >> 8);
                    fake.Write(reply, 0, reply.Length);

                    // Two write-single requests, each echoed whole, its last byte 300 ms late.
                    for (int k = 0; k < 2; k++)
                    {
                        for (int n = 0; n < 8;)
                            n += fake.Read(request, n, 8 - n);
                        fake.Write(request, 0, 7);
                        System.Threading.Thread.Sleep(300);
                        fake.Write(request, 7, 1);
                    }
                });
                var modbus = new Modbus.Modbus(t, 1);
                Assert.Null(modbus.SendRequestToPort(ref t, 1, MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0100, 1, null, 500));
                // The echo arrives with a 300 ms gap before its last byte; the write must still be
                // taken as answered.
                Assert.NotNull(modbus.SendRequestToPort(ref t, 1, MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0001, 1, new ushort[] { 13 }));

                // Another instance let go does not take the shared lock with it.
                ((IDisposable)new Modbus.Modbus(t, 1)).Dispose();
                // The same exchange must still work after the other instance's Dispose.
                Assert.NotNull(modbus.SendRequestToPort(ref t, 1, MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0001, 1, new ushort[] { 13 }));
                // Wait rethrows any failure inside the scripted task, so a short or failed read on
                // the far end fails the test here.
                answer.Wait();
                t.Disconnect();
            }
        }

        [Fact]
        public void OtherDevices_TheMapFollowsTheIdThatAnswers()
        {
            using (var link = new DeviceLink())
            {
                // A device id of 26 must make SetHandlePort choose MMIris; 255 below must choose
                // MMLutik.
                link.Device.Registers[ZalsariaDevice.RegDeviceId] = 26;
                link.Client.SetHandlePort(DeviceLink.Address, ref link.Transport);
                var iris = Assert.IsType<MMIris>(link.Map);
                uint[] ust = iris.GetSettings();
                Assert.Equal(148, ust.Length);
                // Iris reads the same 0x0300 block: its RS-485 setting is register 0x0300.
                Assert.Equal(link.Device.Registers[0x0300], ust[(int)IvaIdUst.IVA_ID_SET_SYS_RS485]);
                Assert.Equal(link.Device.Registers[0x0370], ust[(int)IvaIdUst.IVA_ID_SET_Imax]);

                link.Device.Registers[ZalsariaDevice.RegDeviceId] = 255;
                link.Client.SetHandlePort(DeviceLink.Address, ref link.Transport);
                var lutik = Assert.IsType<MMLutik>(link.Map);
                int tz = 0;
                // Only the year is compared, against the current UTC year.
                Assert.Equal(DateTime.UtcNow.Year, lutik.GetDateTime(ref tz).Year);

                // Lutik: output n is bit n of 0x0134 both ways; 4 turns the seven blinkers on.
                lutik.SetDo(1, true);
                Assert.Equal(new[] { false, true, false, false }, lutik.GetDO());
                Assert.True(lutik.GetBOS()[1]);
                Assert.True(lutik.SetSostBlinkers(4));
                // Blinker state 4 must set the low seven bits of 0x0120, giving 0x7F.
                Assert.Equal(0x7F, link.Device.Registers[0x0120]);
                // Channel 1's settings block, 128 registers from 0x1560: offset and gain floats.
                link.Device.HeldRanges.Add(new RegisterRange(0x1560, 0x15DF));
                link.Device.SetFloat(0x1560, 1.5f);
                link.Device.SetFloat(0x1562, 0.25f);
                var setting = lutik.GetAdcChanelSetting(1);
                Assert.Equal(1.5f, setting.OffsetAdc);
                Assert.Equal(0.25f, setting.Ku1);

                // The link is lost: every request gets no reply.
                link.Transport.Disconnect();
                Assert.Null(lutik.GetDO());
                Assert.Null(lutik.GetBOS());
                Assert.Null(lutik.GetDiods());
                Assert.Null(lutik.GetBIS());
                Assert.Null(lutik.GetAdcChanelSetting(1));
                Assert.Null(iris.GetBOS());
                Assert.Null(iris.GetDiods());
                Assert.Null(iris.GetBIS());
                Assert.Null(iris.GetFlagPO());
                Assert.Null(iris.GetFlagOscPO());
                Assert.False(lutik.SetFileConfiguration(new byte[] { 1, 2, 3 }));
                Assert.False(iris.SetFileConfiguration(new byte[] { 1, 2, 3 }));
                // A temporary file, opened read-only and deleted on close, serves as the stream
                // argument; it is removed when the block ends.
                using (var fs = new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.Read,
                    FileShare.None, 4096, FileOptions.DeleteOnClose))
                {
                    Assert.False(lutik.SetFileConfiguration(fs));
                    Assert.False(iris.SetFileConfiguration(fs));
                }
            }
        }
    }
}
