"""End-to-end tests: the README's start command runs the module in its host on a fresh
stand-in database, from a copy of the project whose CacheMinutes is 1; requests go to nginx
on 127.0.0.1:8080."""
import datetime, os, shutil, signal, sqlite3, subprocess, tempfile, threading, time, unittest, urllib.error, urllib.request

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


def wait_for(condition, timeout=30):
    deadline = time.time() + timeout
    while time.time() < deadline:
        result = condition()
        if result:
            return result
        time.sleep(0.1)
    raise AssertionError('timed out waiting')


class HostTest(unittest.TestCase):
    remote_auth_support = 'True'

    @classmethod
    def setUpClass(cls):
        cls.folder = tempfile.TemporaryDirectory()
        cls.database = os.path.join(cls.folder.name, 'evradex.db')
        cls.log_file = open(os.path.join(cls.folder.name, 'host.log'), 'w+')
        root = shutil.copytree(ROOT, os.path.join(cls.folder.name, 'project'), ignore=shutil.ignore_patterns('.git', 'obj', '*.db'))
        config_path = os.path.join(root, 'src', 'Web.config')
        with open(config_path) as config:
            text = config.read().replace('<setting ', '<setting name="CacheMinutes" serializeAs="String"><value>1</value></setting><setting ', 1)
        with open(config_path, 'w') as config:
            config.write(text)
        cls.host = subprocess.Popen([os.path.join(root, 'run.sh'), cls.database], stdout=cls.log_file,
                                    stderr=subprocess.STDOUT, start_new_session=True)
        wait_for(lambda: os.path.exists(cls.database) and 'SQL Server stand-in' in cls.log())
        cls.sql("UPDATE Customization SET Value = ? WHERE CustKey = 'RemoteAuthSupport'", cls.remote_auth_support)
        cls.sql("INSERT INTO Users VALUES ('bob', '1', 'Bob', 'Old', 'bob@example.org', 'XYZ', 'OK', '2020-01-01', 'LDAP')")
        wait_for(lambda: cls.request('/', {}) not in (None, 502))

    @classmethod
    def tearDownClass(cls):
        os.killpg(cls.host.pid, signal.SIGTERM)
        cls.host.wait(30)
        cls.log_file.close()
        cls.folder.cleanup()

    @classmethod
    def sql(cls, statement, *params):
        with sqlite3.connect(cls.database) as db:
            return db.execute(statement, params).fetchall()

    @classmethod
    def log(cls):
        with open(cls.log_file.name) as log:
            return log.read()

    @staticmethod
    def request(path='/evradex.dll', headers=None):
        try:
            return urllib.request.urlopen(urllib.request.Request('http://127.0.0.1:8080' + path, headers=headers or {})).status
        except urllib.error.HTTPError as error:
            return error.code
        except OSError:
            return None

    def user(self, name):
        rows = self.sql('SELECT SSN, FirstName, LastName, Email, NVTGC, Cleared, ExpirationDate, AuthType '
                        'FROM Users WHERE Username = ?', name)
        return rows[0] if rows else None


class ModuleTest(HostTest):
    def test_import_inserts_new_users_and_updates_existing_ones(self):
        self.assertEqual(404, self.request(headers={'Remote-User': 'alice', 'barcode': '1234', 'firstname': 'Alice'}))
        self.request(headers={'Remote-User': 'bob', 'lastname': 'New', 'mail': 'bob@example.com'})
        ssn, first, last, email, nvtgc, cleared, expiration, auth_type = wait_for(lambda: self.user('alice'))
        self.assertEqual(('1234', 'Alice', '', None, 'REG', 'NEW', 'Default'), (ssn, first, last, email, nvtgc, cleared, auth_type))
        year_ahead = datetime.datetime.now() + datetime.timedelta(days=365)
        self.assertLess(abs(datetime.datetime.fromisoformat(expiration) - year_ahead), datetime.timedelta(minutes=5))
        wait_for(lambda: self.user('bob')[2] == 'New')
        self.assertEqual(('1', 'Bob', 'New', 'bob@example.com', 'XYZ', 'OK', '2020-01-01', 'LDAP'), self.user('bob'))
        self.assertIn('Valid User Fields from mappings: SSN, FirstName, LastName, Email', self.log())
        wait_for(lambda: 'Updated user record alice and added to cache.' in self.log())

    def test_cached_user_is_not_written_again_until_cache_minutes_pass(self):
        # Requests at once are served by several application instances, each of which must cache
        # its users for CacheMinutes only.
        names = ['carol%d' % i for i in range(10)]
        def request_all(barcode):
            threads = [threading.Thread(target=self.request, args=('/evradex.dll', {'Remote-User': name, 'barcode': barcode}))
                       for name in names]
            for thread in threads:
                thread.start()
            for thread in threads:
                thread.join()
        request_all('1')
        wait_for(lambda: all('Updated user record %s and added to cache.' % name in self.log() for name in names))
        request_all('2')
        wait_for(lambda: all('Found user in cache: %s.' % name in self.log() for name in names))
        self.assertEqual(['1'] * 10, [self.user(name)[0] for name in names])
        time.sleep(62)
        request_all('3')
        wait_for(lambda: [self.user(name)[0] for name in names] == ['3'] * 10)

    def test_requests_that_import_nothing(self):
        codes = [self.request('/other.txt', {'Remote-User': 'eve', 'barcode': '5'}),
                 self.request(headers={'barcode': '5'}),
                 self.request(headers={'Remote-User': 'frank'}),
                 self.request(headers={'Remote-User': 'gina', 'barcode': ''})]
        self.assertEqual([404] * 4, codes)
        self.request(headers={'Remote-User': 'henry', 'barcode': '6'})
        wait_for(lambda: self.user('henry'))
        wait_for(lambda: 'No data to update for gina' in self.log())
        self.assertEqual([], self.sql("SELECT Username FROM Users WHERE Username IN ('eve', 'frank', 'gina')"))
        for line in ('Ignoring request for /other.txt', 'RemoteAuthUsername (HTTP_REMOTE_USER) not found',
                     'No data to update for frank'):
            self.assertIn(line, self.log())

    def test_error_is_logged(self):
        self.assertEqual(404, self.request('/missing.aspx'))
        wait_for(lambda: 'Error occurred.' in self.log() and "HttpException (0x80004005): The file '/missing.aspx' does not exist." in self.log())


class RemoteAuthSupportOffTest(HostTest):
    remote_auth_support = 'False'

    def test_nothing_is_written(self):
        self.assertEqual(404, self.request(headers={'Remote-User': 'ivy', 'barcode': '7'}))
        self.assertIn('RemoteAuthSupport is not configured.', self.log())
        time.sleep(1)
        self.assertIsNone(self.user('ivy'))


if __name__ == '__main__':
    unittest.main()
