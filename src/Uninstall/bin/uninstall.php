<?php
// Command line of the MailGuard uninstaller; the work is done in app/Uninstall.php.
//   php bin/uninstall.php --plan
//   php bin/uninstall.php --execute <id> --confirm=MAILGUARD --remove-database|--keep-database
//       [--remove-subdomain --external-subdomain]
declare(strict_types=1);

require dirname(__DIR__) . '/app/Uninstall.php';

$arguments = array_slice($argv, 1);
try {
    $uninstall = new \Lanvedor\MailGuard\Uninstall(dirname(__DIR__));
    if ($arguments === ['--plan']) {
        $result = $uninstall->plan();
    } elseif (($arguments[0] ?? '') === '--execute' && isset($arguments[1])) {
        $options = array_slice($arguments, 2);
        $confirmation = '';
        foreach ($options as $option) {
            if (str_starts_with($option, '--confirm=')) {
                $confirmation = substr($option, strlen('--confirm='));
            } elseif (!in_array($option, ['--remove-database', '--keep-database', '--remove-subdomain', '--external-subdomain'], true)) {
                throw new InvalidArgumentException('Unknown option: ' . $option);
            }
        }
        if (in_array('--remove-database', $options, true) === in_array('--keep-database', $options, true)) {
            throw new InvalidArgumentException('Give either --remove-database or --keep-database.');
        }
        $result = $uninstall->execute($arguments[1], $confirmation, in_array('--remove-database', $options, true),
            in_array('--remove-subdomain', $options, true), in_array('--external-subdomain', $options, true));
    } else {
        throw new InvalidArgumentException('Usage: uninstall.php --plan | --execute <id> --confirm=MAILGUARD --remove-database|--keep-database [--remove-subdomain --external-subdomain]');
    }
    echo json_encode($result, JSON_UNESCAPED_SLASHES | JSON_THROW_ON_ERROR), "\n";
} catch (Throwable $error) {
    fwrite(STDERR, $error->getMessage() . "\n");
    exit(1);
}
