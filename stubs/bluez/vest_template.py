'''Stand-in for BlueZ and one vest: a python-dbusmock template for org.bluez on a private bus.

Adapter hci0 (Powered settable) with one vest device (name "Quabevik_C…"). Connect sets Connected,
adds the vest's GATT service 6e400001 with its write characteristic 6e400002 (every WriteValue is
appended as one hex line to the write log) and notify characteristic 6e400003 (from StartNotify on,
a 20-byte status frame with battery readings every 2 s, as the vest sends it), then sets ServicesResolved. org.bluez.Mock.DropLink on
the device drops the link as a vest walking away would.

Parameters (JSON): write_log (path), address, name, service (the GATT service UUID, 6e400001 unless given).
'''
import dbus
from gi.repository import GLib

from dbusmock import OBJECT_MANAGER_IFACE, mockobject

BUS_NAME = 'org.bluez'
MAIN_OBJ = '/'
MAIN_IFACE = OBJECT_MANAGER_IFACE
SYSTEM_BUS = True
IS_OBJECT_MANAGER = True

ADAPTER_PATH = '/org/bluez/hci0'
SERVICE_UUID = '6e400001-b5a3-f393-e0a9-e50e24dcca9e'
WRITE_UUID = '6e400002-b5a3-f393-e0a9-e50e24dcca9e'
NOTIFY_UUID = '6e400003-b5a3-f393-e0a9-e50e24dcca9e'

# 68 68 01 <model 01> … vest battery raw 4000 at [9..10], left 3800 at [13..14], right 3500 at [17..18] … 16
STATUS_FRAME = [0x68, 0x68, 0x01, 0x01, 0, 0, 0, 0, 0, 0x0F, 0xA0, 0, 0, 0x0E, 0xD8, 0, 0, 0x0D, 0xAC, 0x16]


def _add(mock, path, interface, props, methods):
    mock.AddObject(path, interface, props, methods)
    obj = mockobject.objects[path]
    mock.object_manager_emit_added(path)
    return obj


def _set(obj, interface, **props):
    obj.UpdateProperties(interface, {k: dbus.Boolean(v) if isinstance(v, bool) else v for k, v in props.items()})


def load(mock, parameters):
    address = parameters.get('address', 'C0:FF:EE:00:00:01')
    device_path = ADAPTER_PATH + '/dev_' + address.replace(':', '_')
    write_log = parameters.get('write_log', '/tmp/quabevik-vest-writes.log')
    service_uuid = parameters.get('service', SERVICE_UUID)

    def start_discovery(adapter):
        _set(adapter, 'org.bluez.Adapter1', Discovering=True)

    def stop_discovery(adapter):
        _set(adapter, 'org.bluez.Adapter1', Discovering=False)

    _add(mock, ADAPTER_PATH, 'org.bluez.Adapter1', {
        'Address': dbus.String('00:1A:7D:DA:71:13'),
        'Name': dbus.String('quabevik-ci'),
        'Alias': dbus.String('quabevik-ci'),
        'Powered': dbus.Boolean(False),
        'Discovering': dbus.Boolean(False),
        'Discoverable': dbus.Boolean(False),
        'Pairable': dbus.Boolean(True),
        'UUIDs': dbus.Array([], signature='s'),
    }, [
        ('StartDiscovery', '', '', start_discovery),
        ('StopDiscovery', '', '', stop_discovery),
        ('SetDiscoveryFilter', 'a{sv}', '', ''),
        ('RemoveDevice', 'o', '', ''),
    ])

    def write_value(_char, value, _options):
        with open(write_log, 'a', encoding='ascii') as log:
            log.write(bytes(value).hex() + '\n')

    def notify(char):
        if not char.props['org.bluez.GattCharacteristic1']['Notifying']:
            char.notify_timer = None
            return False
        _set(char, 'org.bluez.GattCharacteristic1', Value=dbus.Array([dbus.Byte(b) for b in STATUS_FRAME], signature='y'))
        return True

    def start_notify(char):
        _set(char, 'org.bluez.GattCharacteristic1', Notifying=True)
        notify(char)
        if getattr(char, 'notify_timer', None):
            GLib.source_remove(char.notify_timer)
        char.notify_timer = GLib.timeout_add_seconds(2, notify, char)

    def add_gatt():
        service_path = device_path + '/service0010'
        if service_path in mockobject.objects:
            return
        _add(mock, service_path, 'org.bluez.GattService1', {
            'UUID': dbus.String(service_uuid), 'Device': dbus.ObjectPath(device_path), 'Primary': dbus.Boolean(True),
        }, [])
        for number, uuid, flags in ((0x11, WRITE_UUID, ['write-without-response', 'write']), (0x13, NOTIFY_UUID, ['notify'])):
            _add(mock, f'{service_path}/char{number:04x}', 'org.bluez.GattCharacteristic1', {
                'UUID': dbus.String(uuid),
                'Service': dbus.ObjectPath(service_path),
                'Value': dbus.Array([], signature='y'),
                'Notifying': dbus.Boolean(False),
                'Flags': dbus.Array(flags, signature='s'),
            }, [
                ('ReadValue', 'a{sv}', 'ay', lambda _c, _o: dbus.Array([], signature='y')),
                ('WriteValue', 'aya{sv}', '', write_value),
                ('StartNotify', '', '', start_notify),
                ('StopNotify', '', '', lambda c: _set(c, 'org.bluez.GattCharacteristic1', Notifying=False)),
            ])

    def connect(device):
        _set(device, 'org.bluez.Device1', Connected=True)
        add_gatt()
        _set(device, 'org.bluez.Device1', ServicesResolved=True)

    def disconnect(device):
        for path, obj in mockobject.objects.items():
            if path.startswith(device_path + '/') and 'org.bluez.GattCharacteristic1' in obj.props:
                obj.props['org.bluez.GattCharacteristic1']['Notifying'] = dbus.Boolean(False)
        _set(device, 'org.bluez.Device1', ServicesResolved=False, Connected=False)

    device = _add(mock, device_path, 'org.bluez.Device1', {
        'Address': dbus.String(address),
        'AddressType': dbus.String('public'),
        'Name': dbus.String(parameters.get('name', 'Quabevik_C0FFEE')),
        'Alias': dbus.String(parameters.get('name', 'Quabevik_C0FFEE')),
        'Adapter': dbus.ObjectPath(ADAPTER_PATH),
        'Paired': dbus.Boolean(False),
        'Trusted': dbus.Boolean(False),
        'Blocked': dbus.Boolean(False),
        'Connected': dbus.Boolean(False),
        'ServicesResolved': dbus.Boolean(False),
        'RSSI': dbus.Int16(-50),
        'UUIDs': dbus.Array([service_uuid], signature='s'),
    }, [
        ('Connect', '', '', connect),
        ('Disconnect', '', '', disconnect),
    ])
    device.AddMethods('org.bluez.Mock', [('DropLink', '', '', disconnect)])
