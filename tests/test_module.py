"""End-to-end tests: the README's start command runs the module in its host on a fresh
stand-in database; requests go to nginx on 127.0.0.1:8080."""
import datetime, os, signal, sqlite3, subprocess, tempfile, time, unittest, urllib.error, urllib.request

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
        cls.host = subprocess.Popen([os.path.join(ROOT, 'run.sh'), cls.database], stdout=cls.log_file,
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

    def test_cached_user_is_not_written_again(self):
        self.request(headers={'Remote-User': 'carol', 'barcode': '1'})
        wait_for(lambda: 'Updated user record carol and added to cache.' in self.log())
        self.request(headers={'Remote-User': 'carol', 'barcode': '2'})
        wait_for(lambda: 'Found user in cache: carol.' in self.log())
        self.assertEqual('1', self.user('carol')[0])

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
