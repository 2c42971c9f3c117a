import os

import pexpect
import pytest
from PIL import Image

EXE = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'bin', 'Debug', 'net48', 'ConsoleDemo.exe')


def camera(ip='127.0.0.2', name='lo', width=642, height=5, pixel_format='0x01080001', packet='576;9000;8', mtu=1500):
    return f'Maker;Model {ip};1.2.3;{ip};127.0.0.1;255.255.255.0;{name};{width};{height};{pixel_format};{packet};{mtu}'


def start(tmp_path, *cameras):
    (tmp_path / 'cameras.txt').write_text('\n'.join(cameras) + '\n')
    env = dict(os.environ, TERM='xterm', SPHINXLIB_CAMERAS=str(tmp_path / 'cameras.txt'))
    return pexpect.spawn('mono', [EXE], cwd=str(tmp_path), env=env, encoding='latin-1', timeout=30)


def stream(program):
    """Starts acquisition, lets two frames pass, stops it and gives the reported last FrameCounter."""
    program.expect('Start acquisition continuous mode with any key')
    program.send('a')
    program.expect(r'FrameCounter: 2\r\n')
    program.send('b')
    program.expect(r'FrameCounter: (\d+)\r\n\[INFO\] - TimeStamp: \d+')
    return int(program.match.group(1))


def end(program):
    program.send('c')
    program.expect(pexpect.EOF)
    program.close()
    assert program.exitstatus == 0
    assert 'ERROR' not in program.before


def test_no_camera(tmp_path):
    program = start(tmp_path, '# no camera', '')
    program.expect('No GigE Device found')
    program.expect(pexpect.EOF)


def test_whole_run_saves_ramp(tmp_path):
    program = start(tmp_path, camera())
    for text in ['Maker', 'Model 127.0.0.2', '1.2.3', 'IP: 127.0.0.2', 'Adapter-Mask: 255.255.255.0',
                 'Find maximal packet size: 1496', 'Width: 642', 'Height: 5']:
        program.expect_exact(text)
    counter = stream(program)
    for text in ['PixelType: 17301505', 'SizeX: 642', 'SizeY: 5', 'OffsetX: 0', 'OffsetY: 0', 'Save image',
                 'End with any key']:
        program.expect_exact(text)
    end(program)
    image = Image.open(tmp_path / 'image.bmp')
    assert image.size == (642, 5)
    assert list(image.getdata()) == [(x + y + counter) % 256 for y in range(5) for x in range(642)]


def test_second_camera_selected(tmp_path):
    program = start(tmp_path, camera(), camera('127.0.0.3', 'eth1', 320, 240))
    program.expect('Select Device: ')
    program.sendline('2')
    for text in ['eth1', 'Width: 320', 'Height: 240']:
        program.expect_exact(text)


def test_camera_outside_adapter_subnet(tmp_path):
    program = start(tmp_path, camera('127.0.1.2'))
    text = 'Camera IP is outside the subnet of the adapter IP and mask'
    program.expect_exact(text + '\r\n[ERROR] - GEVInit[' + text + ']\r\n')
    program.expect(pexpect.EOF)
    assert program.before.strip() == ''


def test_packet_size_without_bounds_searches_from_0_in_steps_of_4(tmp_path):
    program = start(tmp_path, camera(packet='-1;-1;1', mtu=1499))
    program.expect_exact('Find maximal packet size: 1496')


@pytest.mark.parametrize('pixel_format', ['0x01100007', '0x010C0006'])
def test_wider_than_8_bit_saves_no_image(tmp_path, pixel_format):
    program = start(tmp_path, camera(pixel_format=pixel_format))
    stream(program)
    program.expect_exact(f'PixelType: {int(pixel_format, 16)}')
    program.expect('End with any key')
    assert 'Save image' not in program.before
    end(program)
    assert not (tmp_path / 'image.bmp').exists()
